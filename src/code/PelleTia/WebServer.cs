/*
 * Runs a minimal HTTP server on the loopback address. One background thread accepts connections
 * one at a time and hands each GET or POST to RoutesHelper.GetResponse. The constructor picks the
 * first port from 9000 to 9009 that is not already listening, starts the listener and then the
 * accept loop, so clients must try that range to find it. Each connection gets one read, plus
 * further reads until Content-Length is satisfied, then one header and body, and is closed. A POST
 * body is joined to its path with '?' so both methods take the same query-string route. Every
 * reply sent, errors included, carries status 200.
 */
using GarvedexCertificateLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace PelleTia
{
    /// <summary>
    /// WebServer 的摘要说明。
    /// </summary>
    public class WebServer
    {
        // 兼听Socket.
        private System.Net.Sockets.TcpListener myListener;

        /// <summary>
        /// Zero until GetAvailablePort sets it. If every candidate is in use it stays zero, which
        /// TcpListener treats as a request for a port assigned by the system.
        /// </summary>
        private int port = 0;

        /// <summary>
        /// Candidate ports, added in ascending order by the constructor so that the lowest free one
        /// is chosen.
        /// </summary>
        List<int> lisPort = new List<int>();

        /// <summary>
        /// 构造函数.
        /// </summary>
        public WebServer()
        {
            try
            {
                // Adds 9000 through 9009; the upper bound is exclusive, which gives ten
                // candidates.
                for (int i = 9000; i < 9010; i++)
                {
                    lisPort.Add(i);
                }
                // This must run before the listener is created, because the next line reads the
                // port field it sets.
                GetAvailablePort();
                myListener = new TcpListener(System.Net.IPAddress.Parse("127.0.0.1"), port);
                //启动MyListen   
                myListener.Start();

                Thread th = new Thread(new ThreadStart(StartListen));
                // A background thread does not keep the process alive once all foreground threads
                // have ended.
                th.IsBackground = true;
                //启动线程   
                th.Start();
            }
            catch (Exception ex)
            {
                // A failure here, such as the port being taken between the check and Start, is
                // only logged. The object is still constructed, with no accept thread running.
                Debug.WriteLine("兼听端口时发生错误 :" + ex.ToString());
            }
        }

        /// <summary>   
        /// 关闭Web服务.   
        /// </summary>   
        public void CloseServer()
        {
            try
            {
                // Stopping the listener makes the pending AcceptSocket call in StartListen throw,
                // and the inner catch there logs it.
                myListener.Stop();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("关闭监听时发生错误 :" + ex.ToString());
            }
        }

        public void GetAvailablePort()
        {
            // Takes a snapshot of every active TCP listener on the machine. Another process can
            // still claim a port after this check and before Start.
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            List<int> usedPorts = new List<int>();
            IPEndPoint[] ipEndPoint = ipGlobalProperties.GetActiveTcpListeners();

            foreach (IPEndPoint endpoint in ipEndPoint)
            {
                usedPorts.Add(endpoint.Port);
            }
            foreach (int cport in lisPort)
            {
                if (!usedPorts.Contains(cport))
                {
                    port = cport;
                    // Stops at the first free candidate, so 9000 is used whenever it is free.
                    break;
                }
            }
        }
        /// <summary>   
        /// 发送HTTP头.   
        /// </summary>   
        /// <param name="sHttpVersion">HTTP版本</param>   
        /// <param name="sMIMEHeader">MIME类型</param>   
        /// <param name="iTotBytes">大小</param>   
        /// <param name="sStatusCode">返回状态</param>   
        /// <param name="mySocket">socket描述符</param>   
        public void SendHeader(string sHttpVersion, string sMIMEHeader, int iTotBytes, string sStatusCode, ref Socket mySocket)
        {
            String sBuffer = "";
            if (sMIMEHeader.Length == 0)
            {
                sMIMEHeader = "text/html";  // 默认 text/html   
            }
            // Status codes are passed with a leading space, so "HTTP/1.1" plus " 200 OK" forms the
            // status line "HTTP/1.1 200 OK".
            sBuffer = sBuffer + sHttpVersion + sStatusCode + "\r\n";
            sBuffer = sBuffer + "Server:garvedexTech" + "\r\n";
            sBuffer = sBuffer + "Content-Type: " + sMIMEHeader + "\r\n";
            sBuffer = sBuffer + "Accept-Ranges: bytes\r\n";
            // Lets scripts served from any origin read the response.
            sBuffer = sBuffer + "Access-Control-Allow-Origin: *\r\n";
            // iTotBytes must be the body's byte count after UTF-8 encoding, not its character
            // count. The blank line that follows ends the header block.
            sBuffer = sBuffer + "Content-Length: " + iTotBytes + "\r\n\r\n";
            Byte[] bSendData = Encoding.ASCII.GetBytes(sBuffer);
            SendToBrowser(bSendData, ref mySocket);

        }

        /// <summary>   
        /// 发送数据函数.   
        /// </summary>   
        /// <param name="sData">字符串数据.</param>   
        /// <param name="mySocket">socket描述符</param>   
        public void SendToBrowser(String sData, ref Socket mySocket)
        {
            // ASCII encoding turns non-ASCII characters into '?', so the server's replies are sent
            // as UTF-8 bytes through the byte overload instead.
            SendToBrowser(Encoding.ASCII.GetBytes(sData), ref mySocket);
        }
        /// <summary>   
        /// 发送数据.   
        /// </summary>   
        /// <param name="bSendData">字节比数据</param>   
        /// <param name="mySocket">socket描述符</param>   
        public void SendToBrowser(Byte[] bSendData, ref Socket mySocket)
        {
            int numBytes = 0;
            try
            {
                // A socket the client has already closed is skipped with a log line instead of an
                // exception.
                if (mySocket.Connected)
                {
                    // The whole buffer goes out in one blocking call, and the returned count is
                    // only logged.
                    if ((numBytes = mySocket.Send(bSendData, bSendData.Length, 0)) == -1)
                        Debug.WriteLine("Socket Error cannot Send Packet");
                    else
                    {
                        Debug.WriteLine("No. of bytes send {0}", numBytes);
                    }
                }
                else
                    Debug.WriteLine("连接失败....");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("发生错误 : {0} ", ex);
            }
        }

        private void SendError(string msg)
        {
        }

        /// <summary>
        /// 监听执行函数.   
        /// </summary> 
        public void StartListen()
        {
            try
            {
                // Position of the "HTTP" version token in the current request, reset for every
                // connection.
                int iStartPos = 0;
                while (true)
                {
                    try
                    {

                        // Blocks until a client connects. Requests are handled one after another
                        // on this thread, so a slow client delays all the others.
                        Socket mySocket = myListener.AcceptSocket();
                        // Each Receive waits at most 1.5 seconds. A timeout raises SocketException
                        // and gets the timeout error reply below.
                        mySocket.ReceiveTimeout = 1500;
                        if (mySocket.Connected)
                        {
                            // A 10240-byte buffer for the first read; the code below grows it when
                            // a POST body is larger.
                            Byte[] bReceive = new Byte[1024 * 10];

                            int i;
                            try
                            {
                                //接收客户端连接过来的参数到bReceive数组中，从数组的第0项开始，每次接收bReceive.Length长度的字符
                                i = mySocket.Receive(bReceive, bReceive.Length, 0);
                                //POST 的正文可能分几次到达，按 Content-Length 收完
                                string sHeader = Encoding.ASCII.GetString(bReceive, 0, i);
                                // If no blank line has arrived yet, iHeaderEnd is -1. The
                                // Content-Length search then runs on an empty string and no
                                // further reads happen.
                                int iHeaderEnd = sHeader.IndexOf("\r\n\r\n");
                                Match mLength = Regex.Match(sHeader.Substring(0, Math.Max(iHeaderEnd, 0)), @"\r\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                                if (mLength.Success)
                                {
                                    // Example: a header block whose blank line starts at index
                                    // 300, with Content-Length 20000, gives iTotal = 300 + 4 +
                                    // 20000 = 20304. The buffer grows from 10240 to 20304 bytes.
                                    int iTotal = iHeaderEnd + 4 + int.Parse(mLength.Groups[1].Value);
                                    Array.Resize(ref bReceive, Math.Max(iTotal, bReceive.Length));
                                    int iRead;
                                    // Reads only the missing bytes into the tail of the buffer. A
                                    // zero-byte read means the client closed, and it ends the loop
                                    // early.
                                    while (i < iTotal && (iRead = mySocket.Receive(bReceive, i, iTotal - i, 0)) > 0)
                                    {
                                        i += iRead;
                                    }
                                }
                            }
                            catch (SocketException SockEx)
                            {
                                // Each failure at the receive stage gets the same JSON error body,
                                // sent as HTTP/1.1 with status 200. The socket is then closed and
                                // the loop moves to the next connection.
                                Debug.WriteLine("Error: Socket Exception.\n{0}\n{1}.", SockEx.Message, SockEx.ErrorCode);
                                string strmsg = RoutesHelper.GetErrorMsg("请求超时，请重新操作！");
                                Byte[] errorValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(strmsg);
                                SendHeader("HTTP/1.1", "text/html", errorValueBytes.Length, " 200 OK", ref mySocket);
                                SendToBrowser(errorValueBytes, ref mySocket);
                                mySocket.Close();
                                continue;
                            }

                            catch (ArgumentNullException ArgNullEx)
                            {
                                Debug.WriteLine("Error : Argument Null Exception.\n{0}", ArgNullEx.Message);
                                string strmsg = RoutesHelper.GetErrorMsg("请求超时，请重新操作！");
                                Byte[] errorValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(strmsg);
                                SendHeader("HTTP/1.1", "text/html", errorValueBytes.Length, " 200 OK", ref mySocket);
                                SendToBrowser(errorValueBytes, ref mySocket);
                                mySocket.Close();
                                continue;
                            }
                            catch (ObjectDisposedException ObjDispEx)
                            {
                                Debug.WriteLine("Error : Socket Disposed Exception Caught.\n{0}", ObjDispEx.Message);
                                string strmsg = RoutesHelper.GetErrorMsg("请求超时，请重新操作！");
                                Byte[] errorValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(strmsg);
                                SendHeader("HTTP/1.1", "text/html", errorValueBytes.Length, " 200 OK", ref mySocket);
                                SendToBrowser(errorValueBytes, ref mySocket);
                                mySocket.Close();
                                continue;
                            }
                            catch (System.Security.SecurityException SecurityEx)
                            {
                                Debug.WriteLine("Error: Security Exception.\n{0}", SecurityEx.Message);
                                string strmsg = RoutesHelper.GetErrorMsg("请求超时，请重新操作！");
                                Byte[] errorValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(strmsg);
                                SendHeader("HTTP/1.1", "text/html", errorValueBytes.Length, " 200 OK", ref mySocket);
                                SendToBrowser(errorValueBytes, ref mySocket);
                                mySocket.Close();
                                continue;
                            }
                            //把HTTP协议的ASCII转化为字符串  
                            string sReceived = System.Text.Encoding.ASCII.GetString(bReceive).TrimEnd('\0');
                            RoutesHelper.WriteLog(sReceived, "strReceived");

                            // The search for "HTTP" starts at index 1, so -1 means there is no
                            // usable request line. In "GET /a HTTP/1.1" it returns 7.
                            iStartPos = sReceived.IndexOf("HTTP", 1);
                            if (iStartPos > 0)
                            {

                                //method GET POST 请求类型
                                string sRequestType = sReceived.Substring(0, sReceived.IndexOf(" "));
                                // Takes eight characters, for example "HTTP/1.1", and echoes them
                                // in the reply's status line.
                                string sHttpVersionRequest = sReceived.Substring(iStartPos, 8);
                                string sMIMEType = "text/html";

                                if (sRequestType.Equals("GET") || sRequestType.Equals("POST"))
                                {
                                    if (sRequestType.Equals("GET"))
                                    {
                                        // Stops one character before "HTTP" to drop the separating
                                        // space. "GET /a?x=1 HTTP/1.1" yields "GET /a?x=1", and
                                        // the part before '?' is the path RoutesHelper matches on.
                                        string sRequest = sReceived.Substring(0, iStartPos - 1);
                                        string result = RoutesHelper.GetResponse(sRequest);
                                        Byte[] resultValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(result);
                                        SendHeader(sHttpVersionRequest, sMIMEType, resultValueBytes.Length, " 200 OK", ref mySocket);

                                        SendToBrowser(resultValueBytes, ref mySocket);
                                        mySocket.Close();
                                    }
                                    else
                                    {
                                        //POST方式 要截取参数 browser 不支持 所以转为get来处理
                                        int valueStart = sReceived.IndexOf(sRequestType) + sRequestType.Length + 1;
                                        // Example: in "POST /zcd HTTP/1.1", with no later "HTTP"
                                        // in the text, valueStart is 5 and the last "HTTP" is at
                                        // 10. That gives valueLength 4 and strUrl "/zcd".
                                        int valueLength = sReceived.LastIndexOf("HTTP") - valueStart - 1;
                                        string strUrl = sReceived.Substring(valueStart, valueLength);

                                        //解析url和参数
                                        string[] sRequestUrlcs = sReceived.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
                                        // Only a request with exactly one blank-line separator is
                                        // routed. The body is appended after '?' so it is parsed
                                        // as the query, for example
                                        // "/zcd?part=...&total=1&sort=0".
                                        if (sRequestUrlcs.Length == 2)
                                        {

                                            string result = RoutesHelper.GetResponse(strUrl + "?" + sRequestUrlcs[1]);

                                            Byte[] resultValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(result);

                                            SendHeader(sHttpVersionRequest, sMIMEType, resultValueBytes.Length, " 200 OK", ref mySocket);

                                            SendToBrowser(resultValueBytes, ref mySocket);
                                            mySocket.Close();
                                        }
                                        else
                                        {
                                            string strmsg = RoutesHelper.GetErrorMsg("请求数据不规范！");
                                            Byte[] errorValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(strmsg);
                                            SendHeader(sHttpVersionRequest, sMIMEType, errorValueBytes.Length, " 200 OK", ref mySocket);

                                            SendToBrowser(errorValueBytes, ref mySocket);
                                            mySocket.Close();
                                        }
                                    }
                                }
                                else
                                {
                                    // Methods other than GET and POST, OPTIONS included, get a
                                    // JSON error with status 200.
                                    string strmsg = RoutesHelper.GetErrorMsg("请求数据不规范！");
                                    Byte[] errorValueBytes = Encoding.GetEncoding("UTF-8").GetBytes(strmsg);
                                    SendHeader(sHttpVersionRequest, sMIMEType, errorValueBytes.Length, " 200 OK", ref mySocket);

                                    SendToBrowser(errorValueBytes, ref mySocket);
                                    mySocket.Close();
                                }


                            }
                            else
                            {
                                // No request line was found, so the connection is closed without
                                // any reply.
                                Debug.WriteLine("发生错误 : {0} ", "111");

                                mySocket.Close();
                                continue;

                            }

                        }
                    }
                    catch (System.Exception exNum)
                    {
                        // An error while handling one connection is logged, and the loop goes on
                        // to the next AcceptSocket.
                        Debug.WriteLine("发生错误 : {0} ", exNum);

                    }
                }
            }
            catch (System.Exception exNum)
            {
                Debug.WriteLine("发生错误 : {0} ", exNum);

            }
        }
    }
}
