// Stand-in for the key vendor's GarvedexCertificateLib: a software token in place of the USB key,
// with three RSA-2048 self-signed certificates made once per process; all crypto by .NET's own classes.
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace GarvedexCertificateLib
{
    /// <summary>
    /// 软件令牌：签名、加密、印章证书
    /// </summary>
    public class SOF_CertificateCollectionX : ISOF_CertificateCollectionX
    {
        private static readonly X509Certificate2 SignCert = MakeCert("CN=PelleTia Sign");
        private static readonly X509Certificate2 EncCert = MakeCert("CN=PelleTia Enc");
        private static readonly X509Certificate2 SealCert = MakeCert("CN=PelleTia Seal");

        /// <summary>
        /// 已解出的信封密钥分量
        /// </summary>
        private static byte[] sessionKey;

        public ReturnModel SOF_GetSignCertInfo()
        {
            return Run(() => CertInfo(SignCert));
        }

        public ReturnModel SOF_GetEncCertInfo()
        {
            return Run(() => CertInfo(EncCert));
        }

        public ReturnModel SOF_GetCertInfo()
        {
            return Run(() => CertInfo(SealCert));
        }

        public ReturnModel SOF_Pkcs1String(SOF_Pkcs1StringParam param)
        {
            return Run(() =>
            {
                byte[] data = Convert.FromBase64String(param.InData);
                if (param.Type == 1)
                {
                    return OutData(EncCert.GetRSAPublicKey().Encrypt(data, RSAEncryptionPadding.Pkcs1));
                }
                if (param.Type == 2)
                {
                    return OutData(EncCert.GetRSAPrivateKey().Decrypt(data, RSAEncryptionPadding.Pkcs1));
                }
                throw new ArgumentException("Type 只能为 1（加密）或 2（解密）");
            });
        }

        public ReturnModel SOF_ExtSealFile(SOF_ExtSealFileParam param)
        {
            return Run(() =>
            {
                byte[] data = Convert.FromBase64String(param.InData);
                if (param.Type == 1)
                {
                    EnvelopedCms envelope = new EnvelopedCms(new ContentInfo(data));
                    envelope.Encrypt(new CmsRecipient(EncCert));
                    return OutData(envelope.Encode());
                }
                if (param.Type == 2)
                {
                    return OutData(Open(data));
                }
                throw new ArgumentException("Type 只能为 1（加密）或 2（解密）");
            });
        }

        public ReturnModel SOF_ExtOpen(SOF_EnvOpenParam param)
        {
            return Run(() => OutData(Open(Convert.FromBase64String(param.InData))));
        }

        public ReturnModel SOF_DecryptSessionKeyInit(DecryptSessionKeyInitParam param)
        {
            return Run(() =>
            {
                sessionKey = EncCert.GetRSAPrivateKey().Decrypt(Convert.FromBase64String(param.InData), RSAEncryptionPadding.Pkcs1);
                return new Hashtable();
            });
        }

        public ReturnModel SOF_DecryptSessionKeyFinal(string bstrparams)
        {
            return Run(() =>
            {
                if (sessionKey == null)
                {
                    throw new InvalidOperationException("未初始化信封密钥分量");
                }
                X509Certificate2 receiver = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(bstrparams));
                Hashtable obj = OutData(receiver.GetRSAPublicKey().Encrypt(sessionKey, RSAEncryptionPadding.Pkcs1));
                sessionKey = null;
                return obj;
            });
        }

        private static X509Certificate2 MakeCert(string subjectName)
        {
            CertificateRequest request = new CertificateRequest(subjectName, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        private static byte[] Open(byte[] data)
        {
            EnvelopedCms envelope = new EnvelopedCms();
            envelope.Decode(data);
            envelope.Decrypt(envelope.RecipientInfos[0], EncCert.GetRSAPrivateKey());
            return envelope.ContentInfo.Content;
        }

        private static Hashtable CertInfo(X509Certificate2 cert)
        {
            Hashtable obj = new Hashtable();
            obj["Cert"] = Convert.ToBase64String(cert.RawData);
            obj["SubjectName"] = cert.Subject;
            return obj;
        }

        private static Hashtable OutData(byte[] data)
        {
            Hashtable obj = new Hashtable();
            obj["OutData"] = Convert.ToBase64String(data);
            return obj;
        }

        private static ReturnModel Run(Func<Hashtable> job)
        {
            ReturnModel r = new ReturnModel();
            try
            {
                r.Result = job();
                r.Status = 1;
                r.ErrorCode = 0;
            }
            catch (Exception ex)
            {
                r.ErrorMsg = ex.Message;
            }
            return r;
        }
    }
}
