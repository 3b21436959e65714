// Stand-in for the edtFTPnet library (namespace EnterpriseDT.Net.Ftp), which NuGet does not serve.
// It holds only the members that src/FtpUpdate.cs calls and hands the FTP work on to FluentFTP.
using System;
using System.Linq;
using System.Net;
using FluentFTP;
using FluentFTP.Exceptions;

namespace EnterpriseDT.Net.Ftp
{
    public enum FTPConnectMode { ACTIVE, PASV }

    public enum FTPTransferType { BINARY }

    public class FTPReply
    {
        public FTPReply(string replyCode) { ReplyCode = replyCode; }

        public string ReplyCode { get; private set; }
    }

    public class FTPFile
    {
        public FTPFile(string name, bool dir, string path) { Name = name; Dir = dir; Path = path; }

        public string Name { get; private set; }
        public bool Dir { get; private set; }
        /// <summary>Full remote path, e.g. /web/index.html.</summary>
        public string Path { get; private set; }
    }

    public class FTPClient
    {
        private readonly FtpClient client;
        private string refusedLoginCode;

        public FTPClient() { client = new FtpClient(); }

        /// <summary>
        /// Unlike edtFTPnet, where this constructor connects to the host at once, nothing is sent
        /// until Login, which connects and logs in together.
        /// </summary>
        public FTPClient(string host) { client = new FtpClient(host, 21); }

        /// <summary>Connects and logs in. A rejected login leaves its reply code (530) in
        /// LastValidReply instead of throwing; other failures throw.</summary>
        public void Login(string user, string password)
        {
            client.Credentials = new NetworkCredential(user, password);
            try
            {
                client.Connect();
                refusedLoginCode = null;
            }
            catch (FtpAuthenticationException e)
            {
                refusedLoginCode = e.CompletionCode;
            }
        }

        public FTPConnectMode ConnectMode
        {
            get { return client.Config.DataConnectionType == FtpDataConnectionType.PORT ? FTPConnectMode.ACTIVE : FTPConnectMode.PASV; }
            set { client.Config.DataConnectionType = value == FTPConnectMode.ACTIVE ? FtpDataConnectionType.PORT : FtpDataConnectionType.PASV; }
        }

        public FTPTransferType TransferType
        {
            get { return FTPTransferType.BINARY; }
            set { client.Config.UploadDataType = client.Config.DownloadDataType = FtpDataType.Binary; }
        }

        public FTPReply LastValidReply
        {
            get { return new FTPReply(refusedLoginCode ?? client.LastReply.Code); }
        }

        public FTPFile[] DirDetails()
        {
            return DirDetails(client.GetWorkingDirectory());
        }

        /// <summary>Lists the folder named; a missing folder lists as an empty array.</summary>
        public FTPFile[] DirDetails(string dir)
        {
            try
            {
                return client.GetListing(dir)
                    .Select(f => new FTPFile(f.Name, f.Type == FtpObjectType.Directory, f.FullName))
                    .ToArray();
            }
            catch (FtpCommandException)
            {
                return new FTPFile[0];
            }
        }

        public string[] Dir(string dir)
        {
            return DirDetails(dir).Select(f => f.Name).ToArray();
        }

        public void Get(string localPath, string remoteFile)
        {
            Check(client.DownloadFile(localPath, remoteFile, FtpLocalExists.Overwrite), "download " + remoteFile);
        }

        public void Put(string localPath, string remoteFile)
        {
            Check(client.UploadFile(localPath, remoteFile, FtpRemoteExists.Overwrite), "upload " + remoteFile);
        }

        public void Put(byte[] bytes, string remoteFile)
        {
            Check(client.UploadBytes(bytes, remoteFile, FtpRemoteExists.Overwrite), "upload " + remoteFile);
        }

        public void Delete(string remoteFile)
        {
            client.DeleteFile(remoteFile);
        }

        public void RmDir(string dir)
        {
            Execute("RMD " + dir);
        }

        public void MkDir(string dir)
        {
            Execute("MKD " + dir);
        }

        public void Quit()
        {
            client.Disconnect();
        }

        private void Execute(string command)
        {
            FtpReply reply = client.Execute(command);
            if (!reply.Success)
                throw new FtpCommandException(reply);
        }

        private static void Check(FtpStatus status, string what)
        {
            if (status == FtpStatus.Failed)
                throw new FtpException("FTP " + what + " failed");
        }
    }
}
