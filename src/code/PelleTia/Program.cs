/*
 * Creates the WebServer, waits for one console line (Enter), then calls CloseServer to shut it
 * down.
 */
using System;

namespace PelleTia
{
    /// <summary>
    /// 程序入口：启动 Web 服务，回车关闭
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            WebServer webServer = new WebServer();
            Console.ReadLine();
            webServer.CloseServer();
        }
    }
}
