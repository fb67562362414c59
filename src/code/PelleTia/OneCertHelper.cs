/*
 * Exposes library certificate and seal operations as public static methods that take either one
 * object parameter or none. RoutesHelper can then pick them by name through reflection when the
 * request path contains "onecertx". Each method with a parameter turns its argument into text with
 * ToString, deserializes that JSON into the library's parameter type and forwards it to one shared
 * library instance. Failures come back as a ReturnModel whose only set field is the exception
 * message. The certificate getters pass the library result straight through, and the version
 * method builds a fixed result locally.
 */
using GarvedexCertificateLib;
using Newtonsoft.Json;
using System;
using System.Collections;

namespace PelleTia
{
    /// <summary>
    /// 电子印章操作
    /// </summary>
    public static class OneCertHelper
    {
        /// <summary>
        /// One library instance, created when the type initializes and shared by every call and
        /// thread that reaches this class.
        /// </summary>
        private static ISOF_CertificateCollectionX SOF = new SOF_CertificateCollectionX();

        /// <summary>
        /// PKCS#1 base64格式字符串加解密
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_Pkcs1String(object objparam)
        {
            ReturnModel r = new ReturnModel();

            try
            {
                // A null argument throws here and is reported through the catch below, like any
                // other failure.
                string param = objparam.ToString();

                SOF_Pkcs1StringParam sOF_Pkcs1StringParam = JsonConvert.DeserializeObject<SOF_Pkcs1StringParam>(param);

                return SOF.SOF_Pkcs1String(sOF_Pkcs1StringParam);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SOF_Pkcs1String:{0}", ex.Message);

                r.ErrorMsg = ex.Message;

                return r;
            }
        }
        /// <summary>
        /// 电子印章文件加解密
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_ExtSealFile(object objparam)
        {
            ReturnModel r = new ReturnModel();

            try
            {
                string param = objparam.ToString();

                SOF_ExtSealFileParam sOF_ExtSealFileParam = JsonConvert.DeserializeObject<SOF_ExtSealFileParam>(param);

                return SOF.SOF_ExtSealFile(sOF_ExtSealFileParam);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SOF_ExtSealFile:{0}", ex.Message);

                r.ErrorMsg = ex.Message;

                return r;
            }
        }




        /// <summary>
        /// 信封开启
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_ExtOpen(object objparam)
        {
            ReturnModel r = new ReturnModel();

            try
            {
                string param = objparam.ToString();

                SOF_EnvOpenParam sOF_EnvOpenParam = JsonConvert.DeserializeObject<SOF_EnvOpenParam>(param);

                return SOF.SOF_ExtOpen(sOF_EnvOpenParam);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SOF_ExtSealFile:{0}", ex.Message);

                r.ErrorMsg = ex.Message;

                return r;
            }
        }


        /// <summary>
        /// 取加密证书
        /// </summary> 
        /// <returns></returns>
        public static ReturnModel SOF_GetEncCertInfo()
        {
            // There is no try/catch here, so a library exception propagates to the reflection call
            // in RoutesHelper.GetResponse and is caught there.
            return SOF.SOF_GetEncCertInfo();
        }

        /// <summary>
        /// 取签名证书
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_GetSignCertInfo()
        {
            return SOF.SOF_GetSignCertInfo();
        }
        /// <summary>
        /// 取印章证书
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_GetCertInfo()
        {
            return SOF.SOF_GetCertInfo();
        }
        /// <summary>
        /// 取控件版本
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_GetVersion()
        {
            ReturnModel r = new ReturnModel();
            Hashtable obj = new Hashtable();
            obj["Version"] = "2.0.1";
            // Status 1 with ErrorCode 0 marks success, and RoutesHelper uses Status 2 for a partly
            // received upload.
            r.Status = 1;
            r.ErrorCode = 0;
            r.Result = obj;
            return r;
        }


    }
}
