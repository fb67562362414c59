/*
 * Turns a decoded request line into a JSON reply and reassembles payloads sent in pieces across
 * several requests. Each query carries part, total and sort. Parts are appended to a static buffer
 * until sort equals total minus one. The buffer is then Base64-decoded as UTF-8, parsed into a
 * RequestModel, and its method name is invoked by reflection on OneCertHelper or ZcdHelper,
 * depending on the path. The buffer is cleared only after a final part or an exception, so pieces
 * must arrive in order, one upload at a time.
 */
using GarvedexCertificateLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace PelleTia
{
    /// <summary>
    /// 请求接口处理
    /// </summary>
    public static class RoutesHelper
    {
        /// <summary>
        /// Holds Base64 pieces between requests. It is static, so it persists across calls and is
        /// not tied to any one client.
        /// </summary>
        static StringBuilder sbReceive = new StringBuilder();

        public static string GetResponse(string sRequest)
        {
            ReturnModel r = new ReturnModel();
            string callback = "";
            try
            {
                WriteLog(sRequest, "sRequest");

                // The whole string is URL-decoded before splitting, so decoded '?' and '&'
                // characters split as well. Anything other than exactly one '?' skips all handling
                // and returns the default ReturnModel.
                string[] sRequestList = HttpUtility.UrlDecode(sRequest).Split('?');
                if (sRequestList.Length == 2)
                {

                    if (sRequestList[1].Length < 10)
                    {
                        r.ErrorMsg = "获取失败，请重新操作！";
                        return JsonConvert.SerializeObject(r);
                    }

                    RequestModel requestModel = new RequestModel();
                    List<string> ListStr = sRequestList[1].Split('&').ToList();
                    Dictionary<string, string> tempDictionary = new Dictionary<string, string>();
                    foreach (var item in ListStr)
                    {

                        int valueStart = item.IndexOf("=");
                        string key = item.Substring(0, valueStart);
                        string value = item.Substring(valueStart + 1);
                        // When a key repeats, the first occurrence wins.
                        if (!tempDictionary.ContainsKey(key))
                        {
                            tempDictionary.Add(key, value);
                        }

                    }
                    if (tempDictionary.ContainsKey("part") && tempDictionary.ContainsKey("total") && tempDictionary.ContainsKey("sort"))
                    {
                        int intotal = int.Parse(tempDictionary["total"]);
                        int insort = int.Parse(tempDictionary["sort"]);
                        //回调名只能是脚本函数名，否则按 JSON 返回
                        if (tempDictionary.ContainsKey("callback") && Regex.IsMatch(tempDictionary["callback"], @"^[A-Za-z_$][\w$.]*$"))
                        {
                            callback = tempDictionary["callback"];
                        }
                        // Example: with total=3 the client sends sort 0, 1 and 2. Only sort=2
                        // triggers decoding and dispatch, and the first two requests return Status
                        // 2.
                        if (intotal - 1 == insort)
                        {
                            sbReceive.Append(tempDictionary["part"]);


                            // A decoding failure yields an empty string, which deserializes to
                            // null. The member access below then throws and lands in the catch.
                            string paramStr = Base64Helper.DecodeBase64("utf-8", sbReceive.ToString());

                            requestModel = JsonConvert.DeserializeObject<GarvedexCertificateLib.RequestModel>(paramStr);

                            // Paths are matched by substring, and the onecertx check runs first. A
                            // path that matches neither leaves r as the default model.
                            if (sRequestList[0].IndexOf("onecertx") > -1)
                            {
                                Type t = typeof(OneCertHelper);
                                if (requestModel.param != null)
                                {
                                    // InvokeMember finds a public static method by the requested
                                    // name. An unknown name or a wrong argument count throws.
                                    // Exceptions raised inside the target arrive wrapped, so the
                                    // message reported is the wrapper's.
                                    r = (ReturnModel)t.InvokeMember(requestModel.method, BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, new object[] { requestModel.param }); // 调用方法   requestModel.param 该方法需要的参数
                                }
                                else
                                {
                                    r = (ReturnModel)t.InvokeMember(requestModel.method, BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, null); // 调用方法

                                }

                            }
                            else if (sRequestList[0].IndexOf("zcd") > -1)
                            {
                                Type t = typeof(ZcdHelper);
                                if (requestModel.param != null)
                                {
                                    r = (ReturnModel)t.InvokeMember(requestModel.method, BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, new object[] { requestModel.param }); // 调用方法   requestModel.param 该方法需要的参数
                                }
                                else
                                {
                                    r = (ReturnModel)t.InvokeMember(requestModel.method, BindingFlags.Default | BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, null); // 调用方法

                                }

                            }
                            // Clearing here lets the next upload start from an empty buffer.
                            sbReceive.Clear();

                        }
                        else
                        {
                            sbReceive.Append(tempDictionary["part"]);
                            r.Status = 2;           //being
                            r.ErrorCode = 0;
                        }
                    }
                    else
                    {

                        r.ErrorMsg = "请求参数缺失！";
                    }
                }

            }
            catch (Exception ex)
            {

                Console.WriteLine("发生错误GetResponse : {0} ", ex);
                r.ErrorMsg = ex.Message;
                // Clearing on error discards any pieces already held, so a failed upload has to be
                // resent from sort 0.
                sbReceive.Clear();
            }
            if (string.IsNullOrEmpty(callback))
            {
                return JsonConvert.SerializeObject(r);
            }
            else
            {
                // Produces a script-call reply such as cb({...}), but only when the callback name
                // passed the regex above.
                return callback + "(" + JsonConvert.SerializeObject(r) + ")";
            }

        }
        /// <summary>
        /// Builds the same JSON error shape that GetResponse returns, for replies produced before
        /// any routing happens.
        /// </summary>
        public static string GetErrorMsg(string msg)
        {
            ReturnModel r = new ReturnModel();
            r.ErrorMsg = msg;

            return JsonConvert.SerializeObject(r);

        }
        public static void WriteLog(string str, string method = "")
        {
        }
    }
}
