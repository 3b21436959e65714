/*
 * Upgrades and restarts devices at one address over FTP, SNMP and raw HTTP to port 80, and reports
 * each stage through the ProgressShowOut callback. A caller builds one instance per device and
 * then calls RunUpdate, RunHeNanUpdate or RunReboot; each of these first pings the device with
 * TestConnection. RunUpdate finds the device type by trying FTP logins, sets devtype and the local
 * folder roots, and runs RunUpdateNew7400 or UpdateLao6400. Those clear old remote files, upload
 * the local package, can download it again to compare MD5 hashes with the dircheck copy, and reset
 * the device. A failed upload or a hash mismatch clears the shared isreboot flag, which stops the
 * restart steps; failed remote paths are collected in sb.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.Ftp;
using log4net;
using SnmpSharpNet;
using System.Security.Cryptography;
using EocUpdateApp.Properties;
using System.Collections.Generic;

namespace EocUpdateApp
{
    //升级设备
    public class FtpUpdate
    {
        //更新进度显示
        public delegate void ProgressShow(int curre, UpdataState state, string Msg);

        /// <summary>
        /// Set once by a constructor. It serves as the FTP host, the SNMP peer, the HTTP endpoint
        /// on port 80 and the ping target, and its text names the per-device download folder.
        /// </summary>
        private IPAddress ftpip = null;
        //更新进度通知
        protected ProgressShow _ProgressShowOut = null;
        /// <summary>
        /// Subscriber for progress events; a single assignment replaces any earlier handler.
        /// </summary>
        public ProgressShow ProgressShowOut
        {
            get { return _ProgressShowOut; }
            set { _ProgressShowOut = value; }
        }

        /// <summary>
        /// Does nothing when no handler is set. The curre value is 0 for most states, 1 after an
        /// FTP connect, 50 and 100 around the 74 package upload, and a running file count during
        /// Recursion.
        /// </summary>
        protected void OutProgressShow(int curre, UpdataState state, String Msg)
        {
            if (ProgressShowOut != null)
                ProgressShowOut(curre, state, Msg);
        }

        /// <summary>
        /// Set by RunUpdate or RunHeNanUpdate before any upload. MD5Check uses it to choose how the
        /// reference file is found, and Reboot uses it to choose which CGI to request.
        /// </summary>
        private bool devtype = false;//false-(64-6400)-原模块升级方式 true-（74-7400)-新升级方式

        //用户名
        private String ftpuser = "bririnor";
        //密码
        private String ftppass = "<FTP_PASSWORD_64>";
        //端口
        private int ftpport = 21;
        //模式
        private bool ftpmode = false;//true:主动FTP，false:被动FTP
        /// <summary>
        /// Starts true. SendFile clears it when a second Put fails, and MD5Check clears it on a
        /// hash mismatch. Nothing here sets it back to true, so a later run on the same instance
        /// starts with it already cleared.
        /// </summary>
        public bool isreboot = true;//是否重启
        /// <summary>
        /// Cleared by MD5Check on a mismatch. Once it is false, the verification loops skip every
        /// remaining entry, and the final XYOK or Success report is not sent.
        /// </summary>
        public bool ischeck = true;//是否开启校验
        /// <summary>
        /// When true, the upload is downloaded again into dirdown and hashed against dircheck. When
        /// false, the upload is reported as done without that download.
        /// </summary>
        public bool isxiaoyan = false;//是否开启校验
        /// <summary>
        /// When true, the per-device download folder is removed after verification, whether or not
        /// the hashes matched.
        /// </summary>
        public bool isdelexiaoyan = false;//是否删除校验生成文件
        /// <summary>
        /// Expected version used by IsVersion before a 74 update. When it is empty, IsVersion does
        /// not compare and returns true.
        /// </summary>
        public String version = "";//版本校验
        //ping设备请求数
        public int cs = 5000;
        //ping设备超时
        public int df = 3000;
        //ping设备间隔
        public int jg = 3000;

        /// <summary>
        /// Holds the device type codes "74" and "64" that RunUpdate may upgrade. A detected type
        /// that is not listed only gets a no-permission text message.
        /// </summary>
        public List<String> selectDev = new List<String>();


        /// <summary>
        /// Local folder whose files are uploaded. It is a relative path, so it is resolved against
        /// the process working directory. RunUpdate moves it under eocupdate74 for 74 devices.
        /// </summary>
        private string dirupdate = "eocupdate";

        /// <summary>
        /// Local root for verification downloads. Each device gets a subfolder named after its IP
        /// address.
        /// </summary>
        private string dirdown = "eocdown";

        /// <summary>
        /// Local reference copies. The layout of this folder decides which remote entries are
        /// downloaded, and its files supply the expected MD5 hashes.
        /// </summary>
        private string dircheck = "eoccheck";
        //ftp升级连接
        private FTPClient ftp = new FTPClient();
        /// <summary>
        /// Version expected after the reboot in UpdateLao6400. When it is empty, any version the
        /// device reports counts as success.
        /// </summary>
        public string m_UpdateVersion = "";
        /// <summary>
        /// Filled by GetDeviceSWVersion during the post-reboot poll, and sent with the final
        /// version state.
        /// </summary>
        public string m_SWVersion = "";
        private string cureeDir = "";

        /// <summary>
        /// Gets one "ip：remote path" line for each upload that failed twice in SendFile. It is
        /// never cleared here, so lines from several runs on one instance pile up.
        /// </summary>
        public StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Running count of files uploaded by Recursion on this instance. It is sent as the
        /// progress value.
        /// </summary>
        private int uploadCount = 0;

        /// <summary>
        /// IPAddress.Parse throws FormatException when the text is not an address. FTP stays in
        /// passive mode because ftpmode keeps its default false.
        /// </summary>
        public FtpUpdate(String ip)
        {
            ftpip = IPAddress.Parse(ip);


        }
        /// <summary>
        /// A mode of true makes OpenFtp use active FTP, and false makes it use passive FTP.
        /// </summary>
        public FtpUpdate(String ip, Boolean mode)
        {
            ftpip = IPAddress.Parse(ip);
            ftpmode = mode;
        }
        /// <summary>
        /// 运行远程复位
        /// </summary>
        public void RunReboot()
        {
            OutProgressShow(0, UpdataState.Connectioning, "");
            // Both reset paths are tried and their results are ignored, so Success is reported
            // whenever the ping succeeded.
            if (TestConnection())
            {
                OutProgressShow(0, UpdataState.ConnectSuccess, "");
                ResetCltMib();//通过mib复位
                Reboot();//通过cgi复位
                OutProgressShow(0, UpdataState.Success, "");
                OutProgressShow(0, UpdataState.Txt, "重启成功");                
            }
            else
            {
                OutProgressShow(0, UpdataState.Offline, "");
            }
        }

        /// <summary>
        /// Skips device-type detection and FTP version checks. It forces the 64 folder layout and a
        /// fixed login, then runs UpdateLao6400 directly.
        /// </summary>
        public void RunHeNanUpdate()
        {
            OutProgressShow(0, UpdataState.Connectioning, "");
            if (TestConnection())
            {
                OutProgressShow(0, UpdataState.ConnectSuccess, "");
                devtype = false;
                dirupdate = "eocupdate";
                dirdown = "eocdown";
                dircheck = "eoccheck";


                // These replace the default login for every later OpenFtp call on this instance,
                // including a later RunUpdate.
                ftpuser = "root";
                ftppass = "<FTP_PASSWORD_ROOT>";

                UpdateLao6400();
            }
            else
            {
                OutProgressShow(0, UpdataState.Offline, "");
            }
        }
        /// <summary>
        /// 运行升级
        /// </summary>
        public void RunUpdate()
        {
            OutProgressShow(0, UpdataState.Connectioning, "");
            if (TestConnection())
            {
                OutProgressShow(0, UpdataState.ConnectSuccess, "");
                // IsDevTypeFtp leaves ftppass set to the password that was accepted. The update
                // method chosen below logs in again with that password through OpenFtp.
                String devtypestr = IsDevTypeFtp();
                if (devtypestr == "74")
                {
                    OutProgressShow(0, UpdataState.Des, "74代理");
                    // Goes on only when IsVersion returns true: the device gave no SNMP reply, no
                    // expected version is set, or the reported version differs from version.
                    if (IsVersion())
                    {
                        if (selectDev.Contains("74"))
                        {
                            devtype = true;
                            // Path.Combine gives, for example, "eocupdate74\eocupdate" on Windows.
                            // All three roots stay relative to the working directory.
                            dirupdate = Path.Combine("eocupdate74", "eocupdate");
                            dirdown = Path.Combine("eocupdate74", "eocdown");
                            dircheck = Path.Combine("eocupdate74", "eoccheck");
                            RunUpdateNew7400();//升级7400代理
                        }
                        else
                        {
                            OutProgressShow(0, UpdataState.Txt, "该设备无权限升级");
                        }
                    }
                }
                else if (devtypestr == "64")
                {
                    OutProgressShow(0, UpdataState.Des, "64代理");
                    if (selectDev.Contains("64"))
                    {
                        devtype = false;
                        dirupdate = "eocupdate";
                        dirdown = "eocdown";
                        dircheck = "eoccheck";
                        UpdateLao6400();//升级64代理
                    }
                    else
                    {
                        OutProgressShow(0, UpdataState.Txt, "该设备无权限升级");
                    }
                }
                else
                {
                    // Reached when neither password logged in, or when detection threw on both
                    // attempts.
                    OutProgressShow(0, UpdataState.Failure, "非法IP");
                }
            }
            else
            {
                OutProgressShow(0, UpdataState.Offline, "");
            }
        }




        /// <summary>
        /// Returns the downloaded file's hash when it matches the reference. A path containing .log
        /// or .dat is accepted on its own hash without comparing. It returns "error" on a mismatch
        /// and then clears isreboot and ischeck. When no reference file exists it returns the input
        /// path unchanged. Callers treat anything but "error" as a pass and show the returned text.
        /// </summary>
        private String MD5Check(string dpaths)
        {

            string path = dpaths.Substring(dpaths.IndexOf(Path.DirectorySeparatorChar) + 2);
            string path1 = path.Substring(path.IndexOf(Path.DirectorySeparatorChar));
            // In the device-74 layout there is a single package file, so the reference is the
            // first file found in dircheck whatever its name; path1 keeps only its leading
            // separator plus that name.
            if (devtype)
            {
                path1 = path1.Substring(path1.LastIndexOf(Path.DirectorySeparatorChar));
                DirectoryInfo dir = new DirectoryInfo(dircheck);

                foreach (FileInfo f in dir.EnumerateFiles())
                {
                    // Substring(0, 1) keeps the leading separator, so dircheck + path1 forms a
                    // valid child path.
                    path1 = path1.Substring(0, 1) + f.Name;
                    break;
                }

            }


            string md51;
            string md52;
            // For the 64 example this tests "eoccheck\web\a.js". Both hashes are computed only
            // when the reference exists.
            if (File.Exists(dircheck + path1))
            {
                md51 = getMD5Hash(dpaths);
                md52 = getMD5Hash(@dircheck + path1);
                if (dpaths.IndexOf(".log") > 0 || dpaths.IndexOf(".dat") > 0)
                {
                    return md51;
                }
                else if (md51 == md52)
                {
                    return md51;
                }
                else
                {
                    isreboot = false;
                    ischeck = false;
                    return "error";

                }

            }
            else
            {

                return dpaths;

            }
        }

        /// <summary>
        /// Returns 32 uppercase hex characters, because BitConverter writes uppercase pairs and the
        /// dashes are removed. It returns "" when the file cannot be opened or read.
        /// </summary>
        private string getMD5Hash(string pathName)
        {
            string strHashData = "";

            //根据传入的文件的路径读取文件，把文件读入到缓冲区中来
            FileStream file = null;
            byte[] arrbytHashValue;
            MD5CryptoServiceProvider oMD5Hasher = new MD5CryptoServiceProvider();
            try
            {
                // FileShare.ReadWrite lets the file be read even while another handle has it open
                // for writing.
                file = new FileStream(pathName, FileMode.Open, FileAccess.Read,FileShare.ReadWrite);

                arrbytHashValue = oMD5Hasher.ComputeHash(file); //计算指定Stream 对象的哈希值
                file.Close();

                //由以连字符分隔的十六进制对构成的String，其中每一对表示value 中对应的元素；例如“F-2C-4A”
                strHashData = BitConverter.ToString(arrbytHashValue);

                //替换－
                strHashData = strHashData.Replace("-", "");
            }
            catch (Exception)
            {
                return "";
            }


            //返回MD5字符串
            return strHashData;

        }



        /// <summary>
        /// 下载远端文件夹并校验
        /// </summary>
        /// <param name="dir"></param>
        private void DownWEB(FTPFile dir, String dpath)
        {
            // Mirrors one remote folder into dpath. It downloads only the entries that also exist
            // at the same relative path under dircheck, and hashes each downloaded file through
            // MD5Check.
            FTPFile[] files = this.ftp.DirDetails(dir.Path);
            for (int i = 0; i < files.Length; i++)
            {
                if (ischeck)
                {
                    // Entry names that resolve outside dpath, such as "..", are skipped before any
                    // local path is built from them.
                    if (!IsInsideFolder(dpath, files[i].Name))
                    {
                        continue;
                    }
                    if (files[i].Dir)
                    {
                        string s = dpath + Path.DirectorySeparatorChar + files[i].Name;
                        // A subfolder is followed only when dircheck has the same relative folder;
                        // the remote "/" separators are mapped to the local one for the test.
                        if (Directory.Exists(dircheck + files[i].Path.Replace('/', Path.DirectorySeparatorChar)))
                        {
                            // The local folder is created before the recursive call so that the
                            // Get calls inside it have a target directory.
                            Directory.CreateDirectory(@s);
                            DownWEB(files[i], @s);
                        }
                    }
                    else
                    {
                        // Files without a reference copy are not downloaded at all, so they are
                        // neither checked nor reported.
                        if (File.Exists(dircheck + Path.DirectorySeparatorChar + files[i].Path.Replace('/', Path.DirectorySeparatorChar)))
                        {
                            // Get takes the local target path first and the remote path second.
                            ftp.Get(@dpath + Path.DirectorySeparatorChar + files[i].Name, files[i].Path);
                            String msg = MD5Check(dpath + Path.DirectorySeparatorChar + files[i].Name);
                            // A mismatch is reported with the remote path. Any other result is
                            // reported with the hash or path that MD5Check returned.
                            if (msg == "error")
                            {
                                OutProgressShow(0, UpdataState.XYNO, files[i].Path);
                            }
                            else
                            {
                                OutProgressShow(0, UpdataState.XYING, msg);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 删除远端WEB文件夹
        /// </summary>
        /// <param name="dir">远端文件夹</param>
        private void DeleWEB(FTPFile dir)
        {
            // Depth-first removal: files are deleted and subfolders are emptied first, so each
            // folder is empty when its RmDir runs.
            FTPFile[] files = this.ftp.DirDetails(dir.Path);
            for (int i = 0; i < files.Length; i++)
            {
                if (files[i].Dir)
                {
                    DeleWEB(files[i]);
                }
                else
                {
                    ftp.Delete(files[i].Path);

                }
            }
            // Runs after the loop so the folder is already empty; the FTP server would refuse RMD
            // on a folder with contents.
            ftp.RmDir(dir.Path);
        }

        private void DeleLOG(FTPFile dir)
        {
            // Removes only the .log files directly inside this folder. Subfolders and other files
            // are left alone.
            FTPFile[] files = this.ftp.DirDetails(dir.Path);
            for (int i = 0; i < files.Length; i++)
            {
                if (files[i].Dir)
                {

                }
                else
                {
                    if (files[i].Name.EndsWith(".log"))
                        ftp.Delete(files[i].Path);
                }
            }
        }

        /// <summary>
        /// 获得远端设备的版本号
        /// </summary>
        /// <returns></returns>
        public Boolean GetDeviceSWVersion(ref String version)
        {
            //mib info && Oid
            const String deviceSWVersionMibOid = "1.3.6.1.4.1.17409.2.4.1.1.6.0";

            //获取mib版本
            SimpleSnmp c_SnmpGetSWVersion = new SimpleSnmp(ftpip.ToString(), 161, "public", 15000, 10);
            // The client above waits 15000 ms per attempt with 10 retries, so a device that does
            // not answer can hold this call for minutes.
            Pdu getSWVersionPdu = new Pdu(PduType.Get);
            getSWVersionPdu.VbList.Add(deviceSWVersionMibOid);

            Dictionary<Oid, AsnType> snmpdata = c_SnmpGetSWVersion.Get(SnmpVersion.Ver2, getSWVersionPdu);

            // A null result means no SNMP reply arrived; the version argument is then left
            // unchanged.
            if (null != snmpdata)
            {
                foreach (KeyValuePair<Oid, AsnType> kvp in snmpdata)
                {
                    // With one OID requested, the loop sets version to that single value. An empty
                    // reply still returns true and leaves version as it was.
                    version = kvp.Value.ToString();
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 通过MIB复位设备
        /// </summary>
        /// <returns></returns>
        public Boolean ResetCltMib()
        {
            //mib info && Oid
            const String deviceResetMibOid = "1.3.6.1.4.1.17409.2.4.1.3.6.0";

            //远程复位
            SimpleSnmp c_SnmpReset = new SimpleSnmp(ftpip.ToString(), 161, "public", 100, 2);
            // Writes Integer32 1 to the reset OID. The client above uses a 100 ms timeout and 2
            // retries, so each attempt gives up quickly.
            Vb[] vbs = { new Vb(new Oid(deviceResetMibOid), new Integer32(1)) };
            Dictionary<Oid, AsnType> snmpdata = c_SnmpReset.Set(SnmpVersion.Ver2, vbs);
            // A non-null reply counts as accepted; the returned values are not inspected.
            if (null != snmpdata)
            {
                return true;
            }
            else
            {
                //mib复位因snmp协议版本不同而不同，兼容两个版本
                snmpdata = c_SnmpReset.Set(SnmpVersion.Ver1, vbs);//版本1
                // The same Set is sent again as SNMPv1 only after the v2 attempt got no reply.
                if (null != snmpdata)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        private bool IsVersion()
        {
            const string deviceSWVersionMibOid = "1.3.6.1.4.1.17409.2.4.1.1.6.0";
            // Uses the short 100 ms timeout, so a slow device gives no reply and is treated as
            // needing the update.
            SimpleSnmp c_SnmpGetSWVersion = new SimpleSnmp(ftpip.ToString(), 161, "public", 100, 2);

            string[] snmpoids = { deviceSWVersionMibOid };
            
            Dictionary<Oid, AsnType> snmpdata = c_SnmpGetSWVersion.Get(SnmpVersion.Ver2, snmpoids);

            // No reply within the timeout, null or empty, counts as a differing version.
            if (null == snmpdata || snmpdata.Count == 0)
            {
                return true;
            }
            // The values are copied into an array only to read the first one. Only one OID was
            // requested.
            AsnType[] snmpresdatas = new AsnType[snmpdata.Values.Count];
            snmpdata.Values.CopyTo(snmpresdatas, 0);
            // Surrounding whitespace and embedded CRLF pairs are removed before the comparison.
            string deviceVersion = snmpresdatas[0].ToString().Trim().Replace("\r\n", "");

            // Returns true, letting RunUpdate go on, when the device version differs from version,
            // and false when they are equal.
            if (!version.Equals(""))
            {
                if (!deviceVersion.Equals(version))
                {
                    OutProgressShow(0, UpdataState.Txt, "版本号一致无需升级!");
                    return true;
                }
                else
                {
                    OutProgressShow(0, UpdataState.Txt, "版本号验证成功!");
                    return false;
                }
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Tells the device type from which FTP password is accepted: "74" for the first password,
        /// "64" for the second, and "" when neither is accepted. Each successful session is quit
        /// right away, and ftppass keeps the last password tried.
        /// </summary>
        private String IsDevTypeFtp()
        {
            try
            {
                // The 74 password is tried first. A 530 reply makes OpenFtp return false rather
                // than throw.
                ftppass = "<FTP_PASSWORD_74>";
                if (OpenFtp())
                {
                    CloseFtp();
                    return "74";
                }
                else
                {
                    // A refused login's session is quit before the next login or the return.
                    CloseFtp();
                    ftppass = "<FTP_PASSWORD_64>";
                    if (OpenFtp())
                    {
                        CloseFtp();
                        return "64";
                    }
                    else
                    {
                        CloseFtp();
                        return "";
                    }
                }
            }
            catch (Exception)
            {

                // If a login attempt threw, only the 64 password is tried here. A second exception
                // gives "".
                try
                {
                    ftppass = "<FTP_PASSWORD_64>";
                    if (OpenFtp())
                    {
                        CloseFtp();
                        return "64";
                    }
                    else
                    {
                        // This refused session is left open; the next OpenFtp replaces the client
                        // in any case.
                        return "";
                    }
                }
                catch (Exception)
                {

                    return "";
                }
            }



        }

        /// <summary>
        /// Deletes the old package on the device, uploads the new one, optionally downloads and
        /// verifies it, makes sure the update tool CGI exists, runs it, polls its result, and then
        /// resets the device. Each stage is reported through OutProgressShow.
        /// </summary>
        public void RunUpdateNew7400()
        {
            //连接FTP服务器并校验连接
            try
            {
                // Only an exception from connecting or logging in stops the run here; the returned
                // value is not checked.
                OpenFtp();
                OutProgressShow(1, UpdataState.ConnectSuccess, "");
            }
            catch (Exception)
            {
                OutProgressShow(0, UpdataState.ConnectFail, "");
                return;
            }

            //获取文件夹
            FTPFile[] useDirs = this.ftp.DirDetails();
            for (int i = 0; i < useDirs.Length; i++)
            {
                //开始删除eoc_update.tar.gz
                if (useDirs[i].Dir)
                {
                    //删除update文件夹中的升级包
                    if (useDirs[i].Name == "update")
                    {
                        DeleUpdatePackage(useDirs[i]);
                    }
                }
            }
            
            // Uploads a single file from dirupdate as the package. If the folder is empty, nothing
            // is sent and isreboot stays true.
            DirectoryInfo dirInfo2 = new DirectoryInfo(dirupdate);
            Recursion74(dirInfo2);

            // isreboot is false here only if SendFile failed twice for the package.
            if (isreboot)
            {
                if (isxiaoyan)
                {
                    OutProgressShow(0, UpdataState.UploadSuccess, "");
                    string dinfo = dirdown + Path.DirectorySeparatorChar + ftpip.ToString();
                    if (Directory.Exists(@dinfo))
                    {
                        Directory.Delete(@dinfo, true);
                    }
                    Directory.CreateDirectory(@dinfo);
                    // 遍历根目录
                    FTPFile[] dirs = this.ftp.DirDetails();
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        if (ischeck)
                        {
                            if (dirs[i].Dir)
                            {

                                // The update folder is matched by name alone, and only
                                // eoc_update.tar.gz inside it is fetched. MD5Check compares it
                                // with the first file found in dircheck.
                                if (dirs[i].Name == @"update")
                                {
                                    FTPFile[] dirs1 = this.ftp.DirDetails(dirs[i].Path);
                                    for (int j = 0; j < dirs1.Length; j++)
                                    {

                                        if (ischeck)
                                        {
                                            if (!dirs1[j].Dir)
                                            {
                                                if (dirs1[j].Name == "eoc_update.tar.gz")
                                                {
                                                    // A mismatch here clears ischeck, so the loops skip
                                                    // every later entry, and clears isreboot, which
                                                    // stops the run below.
                                                    ftp.Get(@dinfo + Path.DirectorySeparatorChar + dirs1[j].Name, dirs1[j].Path);
                                                    String msg = MD5Check(dinfo + Path.DirectorySeparatorChar + dirs1[j].Name);
                                                    if (msg == "error")
                                                    {
                                                        OutProgressShow(0, UpdataState.XYNO, dirs1[j].Path);
                                                    }
                                                    else
                                                    {
                                                        OutProgressShow(0, UpdataState.XYING, msg);
                                                    }

                                                }

                                            }
                                        }
                                    }
                                }



                                // Any root folder that also exists in dircheck is mirrored and
                                // checked through DownWEB, including update when dircheck has it.
                                String s = dinfo + Path.DirectorySeparatorChar + dirs[i].Name;
                                if (IsInsideFolder(dinfo, dirs[i].Name) && Directory.Exists(dircheck + dirs[i].Path.Replace('/', Path.DirectorySeparatorChar)))
                                {
                                    Directory.CreateDirectory(@s);
                                    DownWEB(dirs[i], @s);
                                }


                            }
                            else
                            {
                                // Root-level files are fetched only when dircheck holds a file at
                                // the same relative path.
                                if (IsInsideFolder(dinfo, dirs[i].Name) && File.Exists(dircheck + Path.DirectorySeparatorChar + dirs[i].Path.Replace('/', Path.DirectorySeparatorChar)))
                                {
                                    ftp.Get(@dinfo + Path.DirectorySeparatorChar + dirs[i].Name, dirs[i].Path);
                                    String msg = MD5Check(dinfo + Path.DirectorySeparatorChar + dirs[i].Name);
                                    if (msg == "error")
                                    {
                                        OutProgressShow(0, UpdataState.XYNO, dirs[i].Path);
                                    }
                                    else
                                    {
                                        OutProgressShow(0, UpdataState.XYING, msg);
                                    }

                                }
                            }
                        }
                    }

                    // XYOK is sent only when no mismatch cleared ischeck.
                    if (ischeck)
                    {
                        OutProgressShow(0, UpdataState.XYOK, "");
                    }
                    if (isdelexiaoyan)
                    {
                        if (Directory.Exists(@dinfo))
                        {
                            Directory.Delete(@dinfo, true);
                        }

                    }
                }
                else
                {
                    // Reported when the upload succeeded and verification is turned off.
                    OutProgressShow(0, UpdataState.SUPEROK, "");
                }
            }
            else
            {
                // Reported when an upload failed twice. The guard below then quits FTP and
                // returns.
                OutProgressShow(0, UpdataState.Failure, "");
            }

            
            // A failed upload or hash check has cleared isreboot: the update tool is not started
            // on a missing or corrupt package.
            if (!isreboot)
            {
                CloseFtp();
                return;
            }


            //首先先检查DUT是否有web_eoc_update_tools.cgi
            if (!IsDevFindUpdateTool())
            {
                // When the device's web server does not answer with 404 Not Found for the tool,
                // the tool is treated as present; otherwise the embedded copy is uploaded into
                // web/cgi-bin over the FTP session that is still open.
                SendFile(Resources.web_eoc_update_tools, @"./web/cgi-bin/web_eoc_update_tools.cgi");
            }
            //重启
            if (GetUpdateRun())//调接口验证操作成功
            {
                // GetUpdateRun must see its success reply first, then GetUpdateState must see its
                // done reply. Only after both does the device get the SNMP and CGI resets.
                if (GetUpdateState())//调接口验证操作成功
                {
                    //重新启动
                    if (isreboot)
                    {
                        // isreboot is still true here, because the guard above already returned
                        // when it was false.
                        ResetCltMib();//通过mib复位
                        Reboot();//通过cgi复位
                    }
                }
                else
                {

                    OutProgressShow(0, UpdataState.Failure, "");
                }
            }
            else
            {
                OutProgressShow(0, UpdataState.Failure, "");
            }

            //断开FTP
            CloseFtp();
        }

        /// <summary>
        /// The break stops the loop after the first file, so the file that enumeration yields first
        /// becomes the package. Subfolders are ignored.
        /// </summary>
        private void Recursion74(DirectoryInfo dir)
        {
            foreach (FileInfo f in dir.EnumerateFiles())
            {
                OutProgressShow(50, UpdataState.Upload, f.FullName);

                // The package is always uploaded to update/eoc_update.tar.gz, whatever the local
                // file is called.
                SendFile(f.FullName, "./update/eoc_update.tar.gz");
                OutProgressShow(100, UpdataState.Upload, f.FullName);
                break;
            }

        }
        /// <summary>
        /// Clears the web tree, old .log files and old images on the device, uploads the whole
        /// dirupdate tree, and optionally verifies it. It then waits, resets the device and polls
        /// its version over SNMP. A hash mismatch deletes the uploaded images and returns before
        /// any reset.
        /// </summary>
        public void UpdateLao6400()
        {
            //连接FTP服务器并校验连接
            try
            {
                OpenFtp();
                OutProgressShow(1, UpdataState.ConnectSuccess, "");
            }
            catch (Exception)
            {
                OutProgressShow(0, UpdataState.ConnectFail, "");
                return;
            }

            //获取文件夹
            FTPFile[] useDirs = this.ftp.DirDetails();
            // Only root-level folders named web and net-snmp are touched. Every other remote
            // folder stays as it is.
            for (int i = 0; i < useDirs.Length; i++)
            {
                //开始删除
                if (useDirs[i].Dir)
                {
                    //删除web文件夹
                    if (useDirs[i].Name == "web")
                    {
                        // Removes the whole web tree, including the web folder itself. Recursion
                        // then creates the folders it needs again.
                        DeleWEB(useDirs[i]);
                    }
                    else if (useDirs[i].Name == "net-snmp")
                    {
                        // Only the .log files directly inside net-snmp are deleted.
                        DeleLOG(useDirs[i]);
                    }
                }
            }

            // Removes the root upgrade.bin and upgrade.tar.gz so that a leftover image cannot be
            // mistaken for the new upload.
            DeleUploadFile();
            //判断
            DirectoryInfo dirInfo2 = new DirectoryInfo(dirupdate);
            // Uploads every file under dirupdate, files before subfolders, keeping the relative
            // layout apart from the renamed files listed in Recursion.
            Recursion(dirInfo2);

            if (isreboot)
            {
                if (isxiaoyan)
                {
                    OutProgressShow(0, UpdataState.UploadSuccess, "");//校验前发送目录开始下载
                    string dinfo = dirdown + Path.DirectorySeparatorChar + ftpip.ToString();
                    if (Directory.Exists(@dinfo))
                    {
                        Directory.Delete(@dinfo, true);
                    }
                    Directory.CreateDirectory(@dinfo);
                    // 遍历根目录
                    FTPFile[] dirs = this.ftp.DirDetails();
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        if (ischeck)
                        {
                            if (dirs[i].Dir)
                            {
                                string s = dinfo + Path.DirectorySeparatorChar + dirs[i].Name;
                                // Root folders are mirrored only when the same folder exists in
                                // dircheck and the name stays inside the download folder.
                                if (IsInsideFolder(dinfo, dirs[i].Name) && Directory.Exists(dircheck + dirs[i].Path.Replace('/', Path.DirectorySeparatorChar)))
                                {
                                    Directory.CreateDirectory(@s);
                                    DownWEB(dirs[i], @s);
                                }
                            }
                            else
                            {
                                if (IsInsideFolder(dinfo, dirs[i].Name) && File.Exists(dircheck + Path.DirectorySeparatorChar + dirs[i].Path.Replace('/', Path.DirectorySeparatorChar)))
                                {
                                    // Root files such as upgrade.bin are fetched and hashed only
                                    // when dircheck has a reference at the same name.
                                    ftp.Get(@dinfo + Path.DirectorySeparatorChar + dirs[i].Name, dirs[i].Path);
                                    String msg = MD5Check(dinfo + Path.DirectorySeparatorChar + dirs[i].Name);
                                    if (msg == "error")
                                    {
                                        OutProgressShow(0, UpdataState.XYNO, dirs[i].Path);
                                        // On a mismatch the uploaded images are deleted, FTP is
                                        // closed and the method returns without restarting.
                                        DeleUploadFile();
                                        // The method returns before the reboot steps. The
                                        // isdelexiaoyan cleanup is skipped, so the download folder
                                        // stays.
                                        CloseFtp();
                                        return;
                                    }
                                    else
                                    {
                                        OutProgressShow(0, UpdataState.XYING, msg);
                                    }

                                }
                            }
                        }
                    }


                    // Success is reported only when no mismatch cleared ischeck during
                    // verification.
                    if (ischeck)
                    {
                        OutProgressShow(0, UpdataState.Success, "");
                    }
                    if (isdelexiaoyan)
                    {
                        if (Directory.Exists(@dinfo))
                        {
                            Directory.Delete(@dinfo, true);
                        }
                    }
                }
                else
                {
                    // Success here means the upload finished and verification was turned off.
                    OutProgressShow(0, UpdataState.Success, "");
                }
            }
            else
            {
                OutProgressShow(0, UpdataState.Failure, "");
            }

            //关闭FTP
            CloseFtp();


            //等待一段时间
            if (isreboot)
            {
                //等待时长
                OutProgressShow(0, UpdataState.WaitingReboot, "");
                // With time set to 40 and a 1000 ms sleep per step, each wait lasts about 40
                // seconds: one before the reset and one after it.
                int time = 40;
                for (int i = 0; i < time; i++)
                {
                    OutProgressShow(0, UpdataState.WaitingReboot, "已等待时长  " + i.ToString());
                    Thread.Sleep(1000);
                }

                // Both reset paths are tried whatever their results, after the wait that follows
                // the upload.
                ResetCltMib();//通过mib复位
                Reboot();//通过cgi复位

                OutProgressShow(0, UpdataState.Rebooting, "");

                // A second wait of about 40 seconds gives the device time to come back before the
                // version poll.
                for (int i = 0; i < time; i++)
                {
                    OutProgressShow(0, UpdataState.Rebooting, "已等待时长  " + i.ToString());
                    Thread.Sleep(1000);
                }
                OutProgressShow(0, UpdataState.GetVersion, "");
                // Up to 10 SNMP reads, each failure followed by a 10 s sleep. On top of the
                // per-call SNMP timeout this can take several minutes.
                int count = 0;
                for (; count < 10; count++)
                {
                    if (GetDeviceSWVersion(ref m_SWVersion))
                    {
                        // An empty m_UpdateVersion accepts any reported version; otherwise the
                        // version must match it exactly.
                        if (m_UpdateVersion == "" || m_SWVersion == m_UpdateVersion)
                        {
                            OutProgressShow(0, UpdataState.Success, m_SWVersion);
                        }
                        else
                        {
                            OutProgressShow(0, UpdataState.VerError, m_SWVersion);
                            // Returns so that the GetVerFailure check below cannot also report.
                            return;
                        }
                        break;
                    }
                    else
                        Thread.Sleep(1000 * 10);
                }
                // count reaches 10 only when every read failed. A successful read leaves the loop
                // through break with a smaller count.
                if (count == 10)
                {
                    OutProgressShow(0, UpdataState.GetVerFailure, m_SWVersion);
                }
            }
        }


        /// <summary>
        /// Checks whether the update tool CGI answers on port 80. It returns false when the reply
        /// contains "404 Not Found" or when connecting fails, and true for any other reply.
        /// </summary>
        private bool IsDevFindUpdateTool()
        {
            int i = 10;
            try
            {
                while (i > 0)
                {
                    IPEndPoint ipe = new IPEndPoint(ftpip, 80);
                    // Both socket timeouts become 110 × 1000 = 110000 ms, that is 110 seconds per
                    // send or receive.
                    int nTimeOut = 110;
                    StringBuilder httpHead = new StringBuilder();
                    httpHead.Append("POST /cgi-bin/web_eoc_update_tools.cgi HTTP/1.1");
                    httpHead.Append("\r\n");
                    httpHead.Append("Authorization: Basic <BASIC_AUTH_CREDENTIALS>");
                    httpHead.Append("\r\n");
                    httpHead.Append("Content-Type: text/html; boundary=-----------------------------7db1433011050c");
                    httpHead.Append("\r\n");

                    httpHead.Append("Referer: UpdateTool");
                    httpHead.Append("\r\n");
                    httpHead.Append("Host: " + ftpip.ToString());
                    httpHead.Append("\r\n");
                    // {dl} is replaced below with the body length, once that length is known.
                    httpHead.Append("Content-Length: {dl}");
                    httpHead.Append("\r\n");
                    httpHead.Append("Expect: 100-continue");
                    httpHead.Append("\r\n");
                    httpHead.Append("Connection: ");
                    httpHead.Append("\r\n");
                    httpHead.Append("\r\n");



                    StringBuilder strbody = new StringBuilder();
                    strbody.Append("-------------------------------7db1433011050c");
                    strbody.Append("\r\n");
                    strbody.Append("Content-Disposition:text/html; ");
                    strbody.Append("\r\n");
                    strbody.Append("Content-Type: text/html");
                    strbody.Append("\r\n");
                    strbody.Append("\r\n");


                    String endBoundary = "\r\n-------------------------------7db1433011050c--\r\n";

                    // Content-Length counts only the body lines and the closing boundary, not the
                    // header. Both are ASCII, so the character count equals the byte count.
                    int length = Encoding.ASCII.GetBytes(strbody.ToString()).Length;//字体不全不触发中文问题
                    length += Encoding.ASCII.GetBytes(endBoundary).Length;
                    httpHead.Replace("{dl}", length.ToString());

                    using Socket sendsocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sendsocket.SendTimeout = nTimeOut * 1000;
                    sendsocket.ReceiveTimeout = nTimeOut * 1000;
                    try
                    {
                        // A refused or failed connect ends the check at once with false, without
                        // retrying.
                        sendsocket.Connect(ipe);
                    }
                    catch
                    {
                        return false;
                    }
                    MemoryStream memory = new MemoryStream();

                    byte[] bHTTP = Encoding.ASCII.GetBytes(httpHead.ToString());
                    memory.Write(bHTTP, 0, bHTTP.Length);
                    bHTTP = Encoding.ASCII.GetBytes(strbody.ToString());
                    memory.Write(bHTTP, 0, bHTTP.Length);
                    bHTTP = Encoding.ASCII.GetBytes(endBoundary);
                    memory.Write(bHTTP, 0, bHTTP.Length);

                    // Header, body and closing boundary are sent together in one buffer.
                    sendsocket.Send(memory.ToArray());


                    int recvNum = 0;
                    bHTTP = new byte[1024];
                    // Reading goes on until the device closes the connection and Receive returns
                    // 0. Every read reuses the same 1024-byte buffer.
                    do
                    {
                        recvNum = sendsocket.Receive(bHTTP, 1024, SocketFlags.None);
                    }
                    while (recvNum != 0);
                    string info1 = Encoding.GetEncoding(@"GB2312").GetString(bHTTP);
                    if (info1 != "")
                    {
                        // IndexOf must be greater than 0, so the status text has to appear after
                        // the first character, as it does in a status line.
                        if (info1.IndexOf("404 Not Found") > 0)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    // Reached only when the decoded text is empty. The attempt counter then drops
                    // and the next try comes 500 ms later.
                    sendsocket.Close();
                    Thread.Sleep(500);
                    i--;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }



        /// <summary>
        /// MD5校验操作结果
        /// </summary>
        /// <returns></returns>
        private bool GetUpdateState()
        {


            // Polls the tool's ajax CGI up to 10 times, 3 seconds apart. It returns true as soon
            // as a reply starts with "8008", and false on a failed connect, on any exception, or
            // when all tries are used up.
            int i = 10;
            try
            {
                while (i > 0)
                {



                    IPEndPoint ipe = new IPEndPoint(ftpip, 80);
                    int nTimeOut = 110;
                    StringBuilder httpHead = new StringBuilder();
                    httpHead.Append("POST /cgi-bin/web_eoc_update_local_ajax.cgi HTTP/1.1");
                    httpHead.Append("\r\n");
                    httpHead.Append("Authorization: Basic <BASIC_AUTH_CREDENTIALS>");
                    httpHead.Append("\r\n");
                    httpHead.Append("Content-Type: text/html; boundary=-----------------------------7db1433011050c");
                    httpHead.Append("\r\n");

                    httpHead.Append("Referer: UpdateTool");
                    httpHead.Append("\r\n");
                    httpHead.Append("Host: " + ftpip.ToString());
                    httpHead.Append("\r\n");
                    httpHead.Append("Content-Length: {dl}");
                    httpHead.Append("\r\n");
                    httpHead.Append("Expect: 100-continue");
                    httpHead.Append("\r\n");
                    httpHead.Append("Connection: ");
                    httpHead.Append("\r\n");
                    httpHead.Append("\r\n");



                    StringBuilder strbody = new StringBuilder();
                    strbody.Append("-------------------------------7db1433011050c");
                    strbody.Append("\r\n");
                    strbody.Append("Content-Disposition:text/html; ");
                    strbody.Append("\r\n");
                    strbody.Append("Content-Type: text/html");
                    strbody.Append("\r\n");
                    strbody.Append("\r\n");


                    String endBoundary = "\r\n-------------------------------7db1433011050c--\r\n";


                    int length = Encoding.ASCII.GetBytes(strbody.ToString()).Length;//字体不全不触发中文问题
                    length += Encoding.ASCII.GetBytes(endBoundary).Length;
                    httpHead.Replace("{dl}", length.ToString());

                    using Socket sendsocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sendsocket.SendTimeout = nTimeOut * 1000;
                    sendsocket.ReceiveTimeout = nTimeOut * 1000;
                    try
                    {
                        sendsocket.Connect(ipe);
                    }
                    catch
                    {
                        return false;
                    }
                    MemoryStream memory = new MemoryStream();

                    byte[] bHTTP = Encoding.ASCII.GetBytes(httpHead.ToString());
                    memory.Write(bHTTP, 0, bHTTP.Length);
                    bHTTP = Encoding.ASCII.GetBytes(strbody.ToString());
                    memory.Write(bHTTP, 0, bHTTP.Length);
                    bHTTP = Encoding.ASCII.GetBytes(endBoundary);
                    memory.Write(bHTTP, 0, bHTTP.Length);

                    sendsocket.Send(memory.ToArray());


                    int recvNum = 0;
                    bHTTP = new byte[1024];
                    do
                    {
                        recvNum = sendsocket.Receive(bHTTP, 1024, SocketFlags.None);
                    }
                    while (recvNum != 0);
                    string info1 = Encoding.GetEncoding(@"GB2312").GetString(bHTTP);
                    if (info1 != "")
                    {
                        // The length guard keeps Substring(0, 4) from throwing on a very short
                        // reply.
                        if (!(info1.Length < 4))
                        {
                            if (info1.Substring(0, 4) == "8008")
                            {
                                return true;
                            }
                        }
                    }
                    sendsocket.Close();
                    // When the reply does not start with "8008", the socket is closed and the next
                    // poll comes 3 seconds later.
                    Thread.Sleep(3000);
                    i--;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }



        /// <summary>
        /// Sends the same POST to the update tool CGI as IsDevFindUpdateTool, but succeeds only
        /// when the reply starts with "succes@". It retries up to 10 times, 3 seconds apart.
        /// </summary>
        private bool GetUpdateRun()
        {
            int i = 10;
            try
            {
                while (i > 0)
                {

                    IPEndPoint ipe = new IPEndPoint(ftpip, 80);
                    int nTimeOut = 110;
                    StringBuilder httpHead = new StringBuilder();
                    httpHead.Append("POST /cgi-bin/web_eoc_update_tools.cgi HTTP/1.1");
                    httpHead.Append("\r\n");
                    httpHead.Append("Authorization: Basic <BASIC_AUTH_CREDENTIALS>");
                    httpHead.Append("\r\n");
                    httpHead.Append("Content-Type: text/html; boundary=-----------------------------7db1433011050c");
                    httpHead.Append("\r\n");

                    httpHead.Append("Referer: UpdateTool");
                    httpHead.Append("\r\n");
                    httpHead.Append("Host: " + ftpip.ToString());
                    httpHead.Append("\r\n");
                    httpHead.Append("Content-Length: {dl}");
                    httpHead.Append("\r\n");
                    httpHead.Append("Expect: 100-continue");
                    httpHead.Append("\r\n");
                    httpHead.Append("Connection: ");
                    httpHead.Append("\r\n");
                    httpHead.Append("\r\n");



                    StringBuilder strbody = new StringBuilder();
                    strbody.Append("-------------------------------7db1433011050c");
                    strbody.Append("\r\n");
                    strbody.Append("Content-Disposition:text/html; ");
                    strbody.Append("\r\n");
                    strbody.Append("Content-Type: text/html");
                    strbody.Append("\r\n");
                    strbody.Append("\r\n");


                    String endBoundary = "\r\n-------------------------------7db1433011050c--\r\n";


                    int length = Encoding.ASCII.GetBytes(strbody.ToString()).Length;//字体不全不触发中文问题
                    length += Encoding.ASCII.GetBytes(endBoundary).Length;
                    httpHead.Replace("{dl}", length.ToString());

                    using Socket sendsocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sendsocket.SendTimeout = nTimeOut * 1000;
                    sendsocket.ReceiveTimeout = nTimeOut * 1000;
                    try
                    {
                        sendsocket.Connect(ipe);
                    }
                    catch
                    {
                        return false;
                    }
                    MemoryStream memory = new MemoryStream();

                    byte[] bHTTP = Encoding.ASCII.GetBytes(httpHead.ToString());
                    memory.Write(bHTTP, 0, bHTTP.Length);
                    bHTTP = Encoding.ASCII.GetBytes(strbody.ToString());
                    memory.Write(bHTTP, 0, bHTTP.Length);
                    bHTTP = Encoding.ASCII.GetBytes(endBoundary);
                    memory.Write(bHTTP, 0, bHTTP.Length);

                    sendsocket.Send(memory.ToArray());


                    int recvNum = 0;
                    bHTTP = new byte[1024];
                    do
                    {
                        recvNum = sendsocket.Receive(bHTTP, 1024, SocketFlags.None);
                    }
                    while (recvNum != 0);
                    string info1 = Encoding.GetEncoding(@"GB2312").GetString(bHTTP);
                    if (info1 != "")
                    {
                        // Substring(0, 7) on a shorter reply throws; the outer catch turns that
                        // into false.
                        if (info1.Substring(0, 7) == "succes@")
                        {
                            return true;
                        }
                    }
                    sendsocket.Close();
                    // When the reply is not the success text, the next attempt comes after a 3
                    // second pause.
                    Thread.Sleep(3000);
                    i--;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// 删除远端update文件夹中的eoc_update.tar.gz
        /// </summary>
        /// <param name="dir"></param>
        private void DeleUpdatePackage(FTPFile dir)
        {
            // Deletes the first eoc_update.tar.gz found directly in this folder and stops.
            // Subfolders are not searched.
            FTPFile[] files = this.ftp.DirDetails(dir.Path);
            for (int i = 0; i < files.Length; i++)
            {
                if (!files[i].Dir)
                {
                    if (files[i].Name == @"eoc_update.tar.gz")
                    {
                        ftp.Delete(files[i].Path);
                        // Returns right after the one delete; no other file is touched.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// 删除根目录下的upgrade.bin、upgrade.tar.gz
        /// </summary>
        private void DeleUploadFile()
        {
            // Only root-level files are checked, so copies of these images inside folders are
            // kept.
            FTPFile[] useDirs = this.ftp.DirDetails();
            for (int i = 0; i < useDirs.Length; i++)
            {
                if (!useDirs[i].Dir)
                {
                    if (useDirs[i].Name == "upgrade.bin" || useDirs[i].Name == "upgrade.tar.gz")
                    {
                        ftp.Delete(useDirs[i].Path);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one HTTP GET to the reset CGI that matches devtype. It returns true once the
        /// request bytes are sent, and false when connecting or sending throws.
        /// </summary>
        public bool Reboot()
        {
            String url = "";

            // devtype true uses the 74 restart CGI; false uses the 64 CGI.
            if (devtype)
            {
                url = @"web_eoc_restart_sys_set.cgi";
            }
            else
            {
                url = "snmpset.cgi";
            }

            try
            {
                StringBuilder httpHead = new StringBuilder();
                httpHead.Append("GET /cgi-bin/" + url + " HTTP/1.1");
                httpHead.Append("\r\n");
                httpHead.Append("Accept-Language: zh-cn");
                httpHead.Append("\r\n");
                httpHead.Append("Accept-Encoding: gzip, deflate");
                httpHead.Append("\r\n");
                httpHead.Append("User-Agent: UpdateTool");
                httpHead.Append("\r\n");
                httpHead.Append("Host: " + ftpip.ToString());
                httpHead.Append("\r\n");
                httpHead.Append("Connection: Close");
                httpHead.Append("\r\n");
                httpHead.Append("Authorization: Basic <BASIC_AUTH_CREDENTIALS>");
                httpHead.Append("\r\n");
                httpHead.Append("\r\n");

                IPEndPoint ServerIPEndpoint = new IPEndPoint(ftpip, 80);
                Socket sendsocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                sendsocket.Connect(ServerIPEndpoint);
                sendsocket.Send(Encoding.ASCII.GetBytes(httpHead.ToString()));
                // The socket is closed right after sending and no reply is read, so a true result
                // does not show that the device accepted the request.
                sendsocket.Close();
            }
            catch (SocketException)
            {
                return false;
            }
            catch (Exception)
            {

                return false;
            }

            return true;
        }
        /// <summary>
        /// 递归上传目录下所有文件（包括目录与文件名）
        /// </summary>
        /// <param name="dir">本地文件目录</param>
        private void Recursion(DirectoryInfo dir)
        {
            // Keeps the path from dirupdate onward. For "C:\app\eocupdate\web\cgi-bin" this gives
            // "eocupdate\web\cgi-bin"; for the root folder it gives just "eocupdate".
            string dirupdate2 = @dir.FullName.Substring(@dir.FullName.IndexOf(dirupdate));
            bool f = true;
            // A directory separator means this is a subfolder of dirupdate. The root folder itself keeps
            // dirupdate2 equal to dirupdate, and its files go to ".".
            if (dirupdate2.IndexOf(Path.DirectorySeparatorChar) > 0)
            {
                // "eocupdate\web\cgi-bin" becomes "./web/cgi-bin", the matching remote folder
                // under the FTP root.
                dirupdate2 = "./" + dirupdate2.Substring(dirupdate.Length + 1).Replace("\\", "/");
                // An empty listing is read as a folder that is missing or empty. RmDir is refused
                // when the folder is absent; that is caught, and finally still creates it.
                if (ftp.DirDetails(dirupdate2).Length == 0)
                {
                    try
                    {
                        ftp.RmDir(dirupdate2);
                    }
                    catch (Exception) { }
                    finally
                    {
                        ftp.MkDir(dirupdate2);
                    }
                }
                // Marks this folder's remote path as already worked out, so the loop below does
                // not rebuild it.
                f = false;
            }
            foreach (FileInfo f1 in dir.EnumerateFiles())
            {
                if (f && dirupdate2.IndexOf(@"\") > 0)
                {
                    dirupdate2 = "./" + dirupdate2.Substring(dirupdate.Length + 1).Replace("\\", "/");

                    if (ftp.Dir(dirupdate2).Length == 0)
                    {
                        try
                        {
                            ftp.RmDir(dirupdate2);
                        }
                        finally
                        {
                            ftp.MkDir(dirupdate2);
                        }
                    }
                    f = false;
                }
                // u is the file path from dirupdate onward. The progress text is the part after
                // "eocupdate\" with a leading "/".
                string u = @f1.FullName.Substring(@f1.FullName.IndexOf(dirupdate));
                // uploadCount counts uploaded files across the whole recursion and is sent as the
                // progress value.
                OutProgressShow(++uploadCount, UpdataState.Upload, "/" + u.Substring(dirupdate.Length + 1).Replace("\\\\", "/"));

                // Root files map to "./name"; for example, a.js in the cgi-bin subfolder goes to
                // "./web/cgi-bin/a.js".
                string p = (dirupdate2 == @"eocupdate" ? @"." : dirupdate2) + "/" + @f1.Name;
                p = p.Replace("eocupdate\\", "/");
                p = p.Replace("\\", "/");

                // These names are always sent to fixed remote paths, whatever local folder they
                // are in.
                if (f1.Name == @"removeHeader") p = "./bin/removeHeader";
                if (f1.Name == @"bririnorinitbot") p = "./etc/bririnorinitbot";
                if (f1.Name == @"upgrade.sh") p = "./etc/upgrade.sh";
                // Any .fhn.BIN or .fhn.bin image is uploaded as ./upgrade.bin. If several match,
                // each later upload replaces the earlier one.
                if (f1.Name.IndexOf(".fhn.BIN") > 0 || f1.Name.IndexOf(".fhn.bin") > 0) p = "./upgrade.bin";

                // A failure here is handled inside SendFile and only clears isreboot; the walk
                // goes on with the next file.
                SendFile(f1.FullName, p);
            }
            // Subfolders are handled after the files of this folder, so every parent remote folder
            // is created before its children.
            DirectoryInfo[] subDirs = dir.GetDirectories();

            for (int i = 0; i < subDirs.Length; i++)
            {
                //递推下一级目录
                Recursion(subDirs[i]);
            }
        }

        #region private


        /// <summary>
        /// 开启链接
        /// </summary>
        private Boolean OpenFtp()
        {
            // A new client is created for each login, so a session left by detection does not
            // carry over. ftpmode chooses active or passive mode.
            this.ftp = new FTPClient(ftpip.ToString());
            // Login runs before the connect mode is set. The mode chosen below applies to the
            // later data transfers such as DirDetails, Get and Put.
            this.ftp.Login(ftpuser, ftppass);
            this.ftp.ConnectMode = ftpmode ? FTPConnectMode.ACTIVE : FTPConnectMode.PASV;

            //传输模式的设置
            this.ftp.TransferType = FTPTransferType.BINARY;
            // 530 is the FTP "not logged in" reply. It is read as a rejected password rather than
            // as an error.
            if (this.ftp.LastValidReply.ReplyCode == "530")
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends QUIT on the current client. OpenFtp replaces the client for the next session.
        /// </summary>
        private void CloseFtp()
        {
            this.ftp.Quit();
        }

        private static bool IsInsideFolder(string baseDir, string name)
        {
            try
            {
                string basePath = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(baseDir, name));
                // The comparison ignores case, in line with Windows paths.
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 往Device下载文件
        /// </summary>
        /// <param name="file">本地文件路径</param>
        /// <param name="f">下载的文件名</param>
        /// <returns></returns>
        private void SendFile(String file, String f)
        {
            // Uploads a local file to the remote path f. After a 553 reply or an exception it
            // deletes f and puts the file once more. If that second try fails, it logs the error,
            // clears isreboot and adds the path to sb.
            try
            {
                ftp.Put(@file, @f);
                // 553 is the FTP "file name not allowed" reply, which can come back when the
                // remote file already exists. The delete clears the way for the retry.
                if (ftp.LastValidReply.ReplyCode == "553")
                {
                    LogManager.GetLogger("SendFile1" + @file);
                    try
                    {
                        ftp.Delete(@f);
                        ftp.Put(@file, @f);
                    }
                    catch (Exception err2)
                    {
                        // Clearing isreboot here stops both update methods before any restart or
                        // update tool run.
                        isreboot = false;

                        ILog log = LogManager.GetLogger("SendFile2" + @file);
                        log.Error(err2);
                        // The line holds the device IP and the remote path, separated by a
                        // full-width colon.
                        sb.Append(ftpip.ToString() + "：" + @f + "\n");
                    }
                }
            }
            catch (Exception err)
            {

                ILog log = LogManager.GetLogger("SendFile1");
                log.Error(err);
                // The same delete-and-retry as the 553 path. If the remote file does not exist,
                // Delete throws and the failure is recorded without a second Put.
                try
                {
                    ftp.Delete(@f);
                    ftp.Put(@file, @f);
                }
                catch (Exception err2)
                {
                    isreboot = false;
                    ILog log2 = LogManager.GetLogger("SendFile2");
                    log2.Error(err2);
                    sb.Append(ftpip.ToString() + "：" + @f + "\n");
                }
            }
        }
        /// <summary>
        /// 往Device下载文件
        /// </summary>
        /// <param name="file">字节流</param>
        /// <param name="f">下载的文件名</param>
        /// <returns></returns>
        private void SendFile(byte[] file, String f)
        {
            // Same retry rules as the file-path overload, for in-memory content such as the
            // embedded update tool.
            try
            {
                ftp.Put(@file, @f);
                if (ftp.LastValidReply.ReplyCode == "553")
                {
                    LogManager.GetLogger("SendFile1" + @file);
                    try
                    {
                        ftp.Delete(@f);
                        ftp.Put(@file, @f);
                    }
                    catch (Exception err2)
                    {
                        isreboot = false;
                        ILog log = LogManager.GetLogger("SendFile2" + @file);
                        log.Error(err2);
                        sb.Append(ftpip.ToString() + "：" + @f + "\n");
                    }
                }
            }
            catch (Exception err)
            {

                ILog log = LogManager.GetLogger("SendFile1");
                log.Error(err);
                try
                {
                    ftp.Delete(@f);
                    ftp.Put(@file, @f);
                }
                catch (Exception err2)
                {
                    isreboot = false;
                    ILog log2 = LogManager.GetLogger("SendFile2");
                    log2.Error(err2);
                    sb.Append(ftpip.ToString() + "：" + @f + "\n");
                }
            }
        }

        #endregion
        /// <summary>
        /// 测试连接是否能Ping通
        /// </summary>
        /// <returns></returns>
        public Boolean TestConnection()
        {
            // Pings up to cs times, each with a df ms timeout and a jg ms pause after a failure.
            // With the defaults a device that never answers blocks for up to 5000 × (3000 + 3000)
            // ms, about 8.3 hours.
            if (ftpip != null)
            {
                Ping testPing = new Ping();							//initialize ping object
                PingReply preply;
                // A short 10 ms pause before the first ping.
                Thread.Sleep(10);//网络波动请求
                int cs1 = cs;
                // cs is copied to cs1, so the field keeps its configured value for the next call.
                while (cs1 > 0)
                {
                    // Ping.Send takes the timeout in milliseconds. Any status other than Success
                    // counts as a failed attempt.
                    preply = testPing.Send(ftpip, df);				    //ping request
                    if (preply.Status == IPStatus.Success)
                    {
                        return true;
                    }
                    Thread.Sleep(jg);
                    cs1--;
                }
                return false;
            }
            else
            {
                return false;
            }
        }
    }
}
