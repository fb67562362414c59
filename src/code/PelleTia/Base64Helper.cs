/*
 * Converts between text and Base64 through a character encoding named by the caller. RoutesHelper
 * uses DecodeBase64 with UTF-8 to turn a reassembled request payload back into JSON.
 */
using System;
using System.Text;

namespace PelleTia
{
    public class Base64Helper
    {
        /// <summary>
        /// 转base
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public  static string EncodeBase64(string code_type,string code)

        {

            string encode = "";

            // An unknown encoding name throws here, before the try block, so that exception
            // reaches the caller instead of the fallback below.
            byte[] bytes = Encoding.GetEncoding(code_type).GetBytes(code);

            try

            {

                encode = Convert.ToBase64String(bytes);

            }

            catch

            {

                // If conversion fails, the input text is returned unchanged instead of an encoded
                // value.
                encode = code;

            }

            return encode;

        }



        /// <summary> 

        /// Base64解码 

        /// </summary> 

        /// <param name="code">解码编码</param> 

        /// <returns></returns> 

        public static string DecodeBase64(string code_type, string code)

        {

            string decode = "";

            // Malformed Base64 or an unknown encoding yields an empty string, so callers get empty
            // text instead of an exception.
            try

            {

                byte[] bytes = Convert.FromBase64String(code);

                decode = Encoding.GetEncoding(code_type).GetString(bytes);

            }

            catch (Exception ex)

            {
                Console.WriteLine("Error in DecodeBase64" + ex.Message); //记录一个log消息  
                decode = "";

            }

            return decode;

        }


    }
}
