// Stand-in for the key vendor's GarvedexCertificateLib and its USB key: the models the project uses.

namespace GarvedexCertificateLib
{
    /// <summary>
    /// 返回结果
    /// </summary>
    public class ReturnModel
    {
        /// <summary>
        /// 0 失败，1 完成，2 等待后续分段
        /// </summary>
        public int Status { get; set; }

        public int ErrorCode { get; set; } = -1;

        public string ErrorMsg { get; set; }

        public object Result { get; set; }
    }

    /// <summary>
    /// 请求：方法名与参数
    /// </summary>
    public class RequestModel
    {
        public string method { get; set; }

        public object param { get; set; }
    }

    /// <summary>
    /// PKCS#1 加解密参数：Type 1 加密，2 解密
    /// </summary>
    public class SOF_Pkcs1StringParam
    {
        public int Type { get; set; }

        public string InData { get; set; }
    }

    /// <summary>
    /// 电子印章文件加解密参数：Type 1 加密，2 解密
    /// </summary>
    public class SOF_ExtSealFileParam
    {
        public int Type { get; set; }

        public string InData { get; set; }
    }

    /// <summary>
    /// 信封开启参数
    /// </summary>
    public class SOF_EnvOpenParam
    {
        public string InData { get; set; }
    }

    /// <summary>
    /// 信封密钥分量初始化参数
    /// </summary>
    public class DecryptSessionKeyInitParam
    {
        public string InData { get; set; }
    }
}
