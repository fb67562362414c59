/*
 * Exercises PelleTia's request handling against the certificate library's software token. Some
 * tests pass a request line straight to RoutesHelper.GetResponse; others open real TCP connections
 * to one WebServer shared by the whole class. Each request carries a base64, URL-escaped JSON
 * {method, param} in part, with total giving the number of pieces and sort giving this piece's
 * position. The tests cover joining pieces, JSONP wrapping, POST bodies, error messages, the
 * version on each path, and every token operation. The session-key test relies on Init and Final
 * running back to back, because the token keeps the component between the two calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

namespace PelleTia.Tests
{
    /// <summary>
    /// 每个任务一个测试；RoutesHelper 的缓冲是静态的，所以都在一个类里依次执行
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Static initializers run in textual order, so this field must stay above Port, which
        /// reads from this instance.
        /// </summary>
        private static readonly WebServer Server = new WebServer();

        /// <summary>
        /// Reads the server's private instance field port by reflection so the sockets connect to
        /// that port; renaming the field breaks every socket test.
        /// </summary>
        private static readonly int Port = (int)typeof(WebServer).GetField("port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Server);

        /// <summary>
        /// 页面发出的请求参数：base64 的 {"method":…,"param":…}，URL 编码
        /// </summary>
        private static string Part(string method, object param = null)
        {
            // Newtonsoft writes the anonymous type with property names method and param, and a
            // null param still appears as "param":null.
            string json = JsonConvert.SerializeObject(new { method, param });
            // Base64 can contain +, / and =, which a query string would misread, so the text is
            // escaped.
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// 经 RoutesHelper 调用一个方法，返回应答 JSON
        /// </summary>
        private static JObject Call(string path, string method, object param = null)
        {
            // Only the request line is passed, with no HTTP version or headers, and always as a
            // single piece (total=1, sort=0).
            return JObject.Parse(RoutesHelper.GetResponse("GET /" + path + "?part=" + Part(method, param) + "&total=1&sort=0"));
        }

        /// <summary>
        /// 令牌的加密证书
        /// </summary>
        private static X509Certificate2 EncCert()
        {
            // The certificate comes from the token itself, so envelopes and keys the tests build
            // target the key the token decrypts with.
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)Call("onecertx", "SOF_GetEncCertInfo")["Result"]["Cert"]));
        }

        /// <summary>
        /// 经 socket 发给 WebServer（later 稍后另发），返回应答正文
        /// </summary>
        private static string Send(string request, string later = "")
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                // With a five-second read limit, a server that never closes the connection makes
                // the test fail instead of hang.
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                if (later.Length > 0)
                {
                    // The pause makes the rest arrive as a separate, later write;
                    // WebServer_AnswersPostBody uses it to send a body after headers that announce
                    // its Content-Length.
                    Thread.Sleep(300);
                    stream.Write(Encoding.ASCII.GetBytes(later));
                }
                // ReadToEnd returns only when the server closes the connection, so the reply is
                // one whole response.
                string reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                // Cutting after the first blank line drops the status line and headers and keeps
                // the body.
                return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
            }
        }

        [Fact]
        public void WebServer_GathersPartsAndAnswersJsonp()
        {
            string part = Part("SOF_GetVersion");

            // The escaped part is cut after its tenth character and sent as pieces sort 0 and sort
            // 1 of total 2; the server must join them in order before decoding.
            string first = Send("GET /onecertx?part=" + part.Substring(0, 10) + "&total=2&sort=0 HTTP/1.1\r\n\r\n");
            string last = Send("GET /onecertx?part=" + part.Substring(10) + "&total=2&sort=1&callback=cb HTTP/1.1\r\n\r\n");

            // Status 2 means more pieces are awaited, so only the last piece yields the method's
            // result.
            Assert.Equal(2, (int)JObject.Parse(first)["Status"]);
            Assert.StartsWith("cb(", last);
            Assert.EndsWith(")", last);
            // Substring(3, Length - 4) removes the three characters "cb(" and the closing
            // parenthesis, leaving the JSON.
            Assert.Equal("2.0.1", (string)JObject.Parse(last.Substring(3, last.Length - 4))["Result"]["Version"]);
            // The callback here is the escaped text <b>cb</b>, and the reply must still parse as
            // bare JSON, so such a callback must not be wrapped around it.
            Assert.Equal("2.0.1", (string)JObject.Parse(RoutesHelper.GetResponse("GET /onecertx?part=" + part + "&total=1&sort=0&callback=%3Cb%3Ecb%3C%2Fb%3E"))["Result"]["Version"]);
        }

        [Fact]
        public void FailedRequest_DoesNotSpoilTheNext()
        {
            // An unexpected param {a:1} must make SOF_GetVersion fail with an ErrorMsg containing
            // "not found".
            JObject failed = Call("onecertx", "SOF_GetVersion", new { a = 1 });
            // The same method called straight after must succeed, so the failure must leave
            // nothing behind in the static buffer.
            JObject next = Call("onecertx", "SOF_GetVersion");

            Assert.Contains("not found", (string)failed["ErrorMsg"]);
            Assert.Equal("2.0.1", (string)next["Result"]["Version"]);
        }

        [Fact]
        public void WebServer_AnswersPostBody()
        {
            string body = "part=" + Part("SOF_GetVersion") + "&total=1&sort=0";
            // The body comes in the same write as headers that carry no Content-Length.
            string reply = Send("POST /onecertx HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n" + body);
            // Here the headers give Content-Length and the body follows 300 ms later, so the
            // server must wait for it.
            string late = Send("POST /onecertx HTTP/1.1\r\nContent-Length: " + body.Length + "\r\n\r\n", body);

            Assert.Equal("2.0.1", (string)JObject.Parse(reply)["Result"]["Version"]);
            Assert.Equal("2.0.1", (string)JObject.Parse(late)["Result"]["Version"]);
        }

        [Fact]
        public void Mistakes_AnswerTheirErrorMsg()
        {
            // Each malformed request must answer with its own ErrorMsg: a short query without
            // part, a longer one without part, a PUT, and a POST whose headers lack the closing
            // blank line.
            Assert.Equal("获取失败，请重新操作！", (string)JObject.Parse(RoutesHelper.GetResponse("GET /onecertx?a=1"))["ErrorMsg"]);
            Assert.Equal("请求参数缺失！", (string)JObject.Parse(RoutesHelper.GetResponse("GET /onecertx?foo=1234567890"))["ErrorMsg"]);
            Assert.Equal("请求数据不规范！", (string)JObject.Parse(Send("PUT /onecertx?part=" + Part("SOF_GetVersion") + "&total=1&sort=0 HTTP/1.1\r\n\r\n"))["ErrorMsg"]);
            Assert.Equal("请求数据不规范！", (string)JObject.Parse(Send("POST /onecertx HTTP/1.1\r\nHost: 127.0.0.1\r\n"))["ErrorMsg"]);
        }

        [Fact]
        public void Versions_OnBothPaths()
        {
            Assert.Equal("2.0.1", (string)Call("onecertx", "SOF_GetVersion")["Result"]["Version"]);
            // The zcd path reports its own version, 1.0.1, unlike onecertx.
            Assert.Equal("1.0.1", (string)Call("zcd", "SOF_GetVersion")["Result"]["Version"]);
        }

        [Fact]
        public void CertInfo_GivesThreeCertificates()
        {
            HashSet<string> thumbprints = new HashSet<string>();
            foreach (string method in new[] { "SOF_GetSignCertInfo", "SOF_GetEncCertInfo", "SOF_GetCertInfo" })
            {
                JToken result = Call("onecertx", method)["Result"];
                X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)result["Cert"]));
                Assert.Equal(cert.Subject, (string)result["SubjectName"]);
                thumbprints.Add(cert.Thumbprint);
            }

            // Three distinct thumbprints show that the three methods return different
            // certificates.
            Assert.Equal(3, thumbprints.Count);
        }

        [Fact]
        public void Pkcs1String_DecryptsWhatItEncrypted()
        {
            string input = Convert.ToBase64String(Encoding.UTF8.GetBytes("电子印章"));

            string encrypted = (string)Call("onecertx", "SOF_Pkcs1String", new { Type = 1, InData = input })["Result"]["OutData"];
            JObject decrypted = Call("onecertx", "SOF_Pkcs1String", new { Type = 2, InData = encrypted });

            // A ciphertext equal to the input would mean Type 1 echoed its data instead of
            // encrypting it.
            Assert.NotEqual(input, encrypted);
            Assert.Equal(input, (string)decrypted["Result"]["OutData"]);
        }

        [Fact]
        public void ExtSealFile_EnvelopesAndOpens()
        {
            string input = Convert.ToBase64String(Encoding.UTF8.GetBytes("印章文件"));

            string sealedFile = (string)Call("onecertx", "SOF_ExtSealFile", new { Type = 1, InData = input })["Result"]["OutData"];
            JObject opened = Call("onecertx", "SOF_ExtSealFile", new { Type = 2, InData = sealedFile });

            // Decode throws unless the output is a well-formed CMS enveloped message, so this line
            // acts as an assertion.
            new EnvelopedCms().Decode(Convert.FromBase64String(sealedFile));
            Assert.Equal(input, (string)opened["Result"]["OutData"]);
        }

        [Fact]
        public void ExtOpen_OpensAnEnvelopeMadeForTheEncCert()
        {
            byte[] content = Encoding.UTF8.GetBytes("数字信封");
            EnvelopedCms envelope = new EnvelopedCms(new ContentInfo(content));
            // The test builds this envelope itself with standard CMS, addressed to the token's
            // encryption certificate, and SOF_ExtOpen must open it.
            envelope.Encrypt(new CmsRecipient(EncCert()));

            JObject opened = Call("onecertx", "SOF_ExtOpen", new { InData = Convert.ToBase64String(envelope.Encode()) });

            Assert.Equal(Convert.ToBase64String(content), (string)opened["Result"]["OutData"]);
        }

        [Fact]
        public void SessionKey_InitThenFinalEncryptsToTheReceiverOnce()
        {
            // These 24 random bytes are encrypted to the token's encryption certificate for Init;
            // Final must then re-encrypt them to the receiver's certificate.
            byte[] component = RandomNumberGenerator.GetBytes(24);
            RSA receiverKey = RSA.Create(2048);
            X509Certificate2 receiver = new CertificateRequest("CN=receiver", receiverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            // Serialized as the param, this gives the receiver certificate's DER, in base64, under
            // the name bstrparams.
            object final = new { bstrparams = Convert.ToBase64String(receiver.RawData) };

            JObject init = Call("zcd", "SOF_DecryptSessionKeyInit", new { InData = Convert.ToBase64String(EncCert().GetRSAPublicKey().Encrypt(component, RSAEncryptionPadding.Pkcs1)) });
            JObject done = Call("zcd", "SOF_DecryptSessionKeyFinal", final);
            // A second Final with no Init in between must fail, because the token forgets the
            // component after delivering it once.
            JObject again = Call("zcd", "SOF_DecryptSessionKeyFinal", final);

            Assert.Equal(1, (int)init["Status"]);
            // Only the receiver's private key can recover the component, and it must match the
            // original byte for byte.
            Assert.Equal(component, receiverKey.Decrypt(Convert.FromBase64String((string)done["Result"]["OutData"]), RSAEncryptionPadding.Pkcs1));
            Assert.Equal(0, (int)again["Status"]);
            Assert.NotNull((string)again["ErrorMsg"]);
        }

        [Fact]
        public void Base64Helper_RoundTripAndBadInput()
        {
            Assert.Equal("证书 key", Base64Helper.DecodeBase64("utf-8", Base64Helper.EncodeBase64("utf-8", "证书 key")));
            // Text that is not valid base64 decodes to an empty string instead of throwing.
            Assert.Equal("", Base64Helper.DecodeBase64("utf-8", "not base64!"));
        }
    }
}
