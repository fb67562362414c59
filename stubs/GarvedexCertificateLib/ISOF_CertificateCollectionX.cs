// Stand-in for the key vendor's GarvedexCertificateLib and its USB key: the calls the project makes.

namespace GarvedexCertificateLib
{
    /// <summary>
    /// USB Key 证书操作
    /// </summary>
    public interface ISOF_CertificateCollectionX
    {
        ReturnModel SOF_GetSignCertInfo();

        ReturnModel SOF_GetEncCertInfo();

        ReturnModel SOF_GetCertInfo();

        ReturnModel SOF_Pkcs1String(SOF_Pkcs1StringParam param);

        ReturnModel SOF_ExtSealFile(SOF_ExtSealFileParam param);

        ReturnModel SOF_ExtOpen(SOF_EnvOpenParam param);

        ReturnModel SOF_DecryptSessionKeyInit(DecryptSessionKeyInitParam param);

        ReturnModel SOF_DecryptSessionKeyFinal(string bstrparams);
    }
}
