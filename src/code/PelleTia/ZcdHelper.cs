/*
 * Exposes a second group of library calls that RoutesHelper invokes by name when the request path
 * contains "zcd". Methods with a parameter strip newlines, spaces, tabs and carriage returns from
 * the argument's text, then parse it as JSON. They forward the result to a shared library instance
 * and return any exception message in a ReturnModel.
 */
using GarvedexCertificateLib;
using Newtonsoft.Json;
using System;
using System.Collections;

namespace PelleTia
{
    /// <summary>
    /// 政采云操作
    /// </summary>
    public static class ZcdHelper
    {
        /// <summary>
        /// This instance is separate from the one in OneCertHelper, so the two route groups never
        /// share a library object.
        /// </summary>
        private static ISOF_CertificateCollectionX SOF = new SOF_CertificateCollectionX();
        /// <summary>
        /// 被投标版信封密钥分量初始化
        /// </summary>
        public static ReturnModel SOF_DecryptSessionKeyInit(object objparam)
        {
            ReturnModel r = new ReturnModel();

            try
            {
                // Removing every space also removes spaces inside JSON string values, so "a b"
                // becomes "ab".
                string param = objparam.ToString().Replace("\n", "").Replace(" ", "").Replace("\t", "").Replace("\r", "");



                DecryptSessionKeyInitParam sOF_DecryptSessionKeyInitParam = JsonConvert.DeserializeObject<DecryptSessionKeyInitParam>(param);

                return SOF.SOF_DecryptSessionKeyInit(sOF_DecryptSessionKeyInitParam);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SOF_DecryptSessionKeyInit:{0}", ex.Message);

                r.ErrorMsg = ex.Message;

                return r;
            }
        }
        /// <summary>
        /// 被投标版信封密钥分量结束
        /// </summary>
        public static ReturnModel SOF_DecryptSessionKeyFinal(object objparam)
        {
            ReturnModel r = new ReturnModel();

            try
            {
                string param = objparam.ToString().Replace("\n", "").Replace(" ", "").Replace("\t", "").Replace("\r", "");

                var paramTable = JsonConvert.DeserializeObject<Hashtable>(param);

                // Only the bstrparams member is forwarded, as text. A missing key gives null, so
                // the ToString call throws and is reported through the catch.
                return SOF.SOF_DecryptSessionKeyFinal(paramTable["bstrparams"].ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("SOF_DecryptSessionKeyFinal:{0}", ex.Message);

                r.ErrorMsg = ex.Message;

                return r;
            }
        }

        public static ReturnModel SOF_GetVersion()
        {
            ReturnModel r = new ReturnModel();
            Hashtable obj = new Hashtable();
            obj["Version"] = "1.0.1";
            r.Status = 1;
            r.ErrorCode = 0;
            r.Result = obj;
            return r;

        }
    }
}
