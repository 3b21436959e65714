/*
 * Reads one command, a list of addresses and option values from the arguments, then runs that
 * command once for each address on a new FtpUpdate and writes its progress and gathered text to
 * the console. The first argument is always the command. Any later argument that is not one of the
 * flags counts as an address, so flags and addresses may come in any order. Options are parsed
 * once, and the same values go to every address.
 */
using System;
using System.Collections.Generic;
using log4net.Config;

namespace EocUpdateApp
{
    //程序入口：对每个地址运行一个命令
    public static class Program
    {
        private const string Usage = "usage: mono EocUpdateApp.exe <update|henan|reboot|version> <ip>... [-dev 64,74] [-version TEXT] [-expect TEXT] [-check] [-delcheck] [-active]";

        public static int Main(string[] args)
        {
            BasicConfigurator.Configure();
            string command = args.Length > 0 ? args[0] : "";
            List<String> ips = new List<String>();
            List<String> selectDev = new List<String>();
            string version = "", expect = "";
            bool check = false, delcheck = false, active = false;
            // Flags that take a value read the next argument by advancing i, so that value is not
            // also taken as an address.
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    // -dev 64,74 adds the two entries 64 and 74. The flag may be repeated, and its
                    // entries add up.
                    case "-dev": selectDev.AddRange(args[++i].Split(',')); break;
                    case "-version": version = args[++i]; break;
                    case "-expect": expect = args[++i]; break;
                    case "-check": check = true; break;
                    case "-delcheck": delcheck = true; break;
                    case "-active": active = true; break;
                    default: ips.Add(args[i]); break;
                }
            }
            // An unknown command or no address prints the usage and returns 1. Otherwise Main
            // returns 0 whatever each run reported.
            if (Array.IndexOf(new[] { "update", "henan", "reboot", "version" }, command) < 0 || ips.Count == 0)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            foreach (String ip in ips)
            {
                FtpUpdate update = active ? new FtpUpdate(ip, true) : new FtpUpdate(ip);
                update.ProgressShowOut = (curre, state, msg) => Console.WriteLine(ip + " " + state + " " + curre + " " + msg);
                update.selectDev = selectDev;
                update.version = version;
                update.m_UpdateVersion = expect;
                update.isxiaoyan = check;
                update.isdelexiaoyan = delcheck;
                switch (command)
                {
                    case "update": update.RunUpdate(); break;
                    case "henan": update.RunHeNanUpdate(); break;
                    case "reboot": update.RunReboot(); break;
                    default:
                        String read = "";
                        // The version command falls to the default branch, and GetDeviceSWVersion
                        // fills read through ref only as far as its result shows.
                        Console.WriteLine(update.GetDeviceSWVersion(ref read) ? ip + " version " + read : ip + " no version read");
                        break;
                }
                if (update.sb.Length > 0)
                    Console.Write(update.sb.ToString());
            }
            return 0;
        }
    }
}
