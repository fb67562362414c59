using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace PelleTia.Tests
{
    /// <summary>
    /// 每个任务一个测试；RoutesHelper 的缓冲是静态的，所以都在一个类里依次执行
    /// </summary>
    public class JobTests
    {
        private static readonly WebServer Server = new WebServer();

        private static readonly int Port = (int)typeof(WebServer).GetField("port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Server);

        /// <summary>
        /// 页面发出的请求参数：base64 的 {"method":…,"param":…}，URL 编码
        /// </summary>
        private static string Part(string method, object param = null)
        {
            string json = JsonConvert.SerializeObject(new { method, param });
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// 经 RoutesHelper 调用一个方法，返回应答 JSON
        /// </summary>
        private static JObject Call(string path, string method, object param = null)
        {
            return JObject.Parse(RoutesHelper.GetResponse("GET /" + path + "?part=" + Part(method, param) + "&total=1&sort=0"));
        }

        /// <summary>
        /// 经 socket 发给 WebServer，返回应答正文
        /// </summary>
        private static string Send(string request)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                string reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
            }
        }

        [Fact]
        public void WebServer_GathersPartsAndAnswersJsonp()
        {
            string part = Part("SOF_GetVersion");

            string first = Send("GET /onecertx?part=" + part.Substring(0, 10) + "&total=2&sort=0 HTTP/1.1\r\n\r\n");
            string last = Send("GET /onecertx?part=" + part.Substring(10) + "&total=2&sort=1&callback=cb HTTP/1.1\r\n\r\n");

            Assert.Equal(2, (int)JObject.Parse(first)["Status"]);
            Assert.StartsWith("cb(", last);
            Assert.EndsWith(")", last);
            Assert.Equal("2.0.1", (string)JObject.Parse(last.Substring(3, last.Length - 4))["Result"]["Version"]);
        }

        [Fact]
        public void FailedRequest_DoesNotSpoilTheNext()
        {
            JObject failed = Call("onecertx", "SOF_GetVersion", new { a = 1 });
            JObject next = Call("onecertx", "SOF_GetVersion");

            Assert.Contains("not found", (string)failed["ErrorMsg"]);
            Assert.Equal("2.0.1", (string)next["Result"]["Version"]);
        }
    }
}
