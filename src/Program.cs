/*
 * Sets up this machine's certificate for agent communication. ParseArguments must run first: it
 * checks the data-center code, fills the "???" slots in the server, CA and chain-file names,
 * builds the machine's full name and picks the OS label, and it ends the process on any bad input.
 * Main then installs the CA chain into the machine's trusted roots and opens a browser at the
 * certificate request page. After that it moves the issued certificate into the machine's Personal
 * store, writes it to a PFX file and runs the external import tool on that file. Every step reads
 * its settings from the static fields below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Diagnostics;

namespace SCOMCert
{
    class Program
    {
         /// <summary>
         /// Upper-cased data-center code from the first argument; HKG is rewritten to DFW, so HKG
         /// runs use DFW's server, CA and chain file.
         /// </summary>
         public static String strDC;
         public static bool bVerbose;
         public static String strServerName;
         /// <summary>
         /// Name templates: ParseArguments replaces "???" with strDC, so with DC "DFW" strCertFile
         /// becomes "caDFW.p7b".
         /// </summary>
         public static String strCertServer = "???rackca.gallerel.com";
         public static String strCA = "???Rack-SubCA";
         public static String strCertFile = "ca???.p7b";
         /// <summary>
         /// Set by ParseArguments to "2003" or "2008"; for any other OS ParseArguments exits first.
         /// </summary>
         public static String strOSver = " ";
         /// <summary>
         /// Protects the exported PFX and is passed to the import tool on its command line.
         /// </summary>
         public static String strPassword = "<pfx-password>";
         /// <summary>
         /// Fixed path shared by ExportCert, which writes it, and ImportCertIntoSCOM, which reads
         /// and then deletes it.
         /// </summary>
         public static string strPFX = "c:\\scom.pfx";


        static void Main(string[] args)
        {

            // May end the process through ShowUsage, so nothing below runs on bad arguments or an
            // unsupported OS.
            ParseArguments(args);

            // PKI Authentication works only for W2K3 and Server 2008 MsgSvr
            if (strOSver == "2003" | strOSver == "2008")
            {
                // install CA chain into the trusted root store
                InstallCA(strCertFile);

                // request and install certificate through the web browser
                if (InstallCert(strServerName))
                {
                    // move cert from Personal to Local Machine store
                    if (MoveCert(strServerName))
                    {
                        // Runs only if MoveCert found at least one matching certificate, which
                        // means ExportCert has written strPFX.
                        ImportCertIntoSCOM(strPFX);
                    }
                    else { Console.WriteLine("   *** No certificate CN=" + strServerName + " found in the Personal store ***"); };
                }
                else { LogMsg("   *** Unable to start web browser for Certificate request and installation ***"); };
            }

        }   // end Main


        /// <summary>
        /// Parse the command line arguments
        /// </summary>
        private static void ParseArguments(String[] arglist)
        {
            // bVerbose still holds its default false here, so this first message is never printed.
            LogMsg("ParseArguments: determine DC");
            bVerbose = false;
            // With no arguments strDC is empty, which fails the DC check, so the process exits
            // before the argument-count check is reached.
            strDC = (arglist.Length > 0) ? arglist[0].ToUpper() : "";
            if (Array.IndexOf("DFW IAD LON SAT HKG ORD".Split(' '), strDC) < 0)
            {
                ShowUsage("*** '" + strDC + "' is not a valid DC.  Valid DC's are: DFW IAD LON SAT HKG ORD ***");
            }

            // HKG is DFW
            if(strDC.ToUpper() == "HKG")
            {
                // Remapped after validation, so HKG passes the list check and is then handled as
                // DFW.
                strDC = "DFW";
            }


            if ((arglist.Length < 1) || (arglist.Length > 2))
            {
                ShowUsage("*** Wrong number or arguments ***");
            }



            // Any second argument other than "/v" (any case) is ignored silently.
            if ((arglist.Length == 2) && (arglist[1].ToLower() == "/v")) { bVerbose = true; }

            LogMsg("ParseArguments: Check CertFileName");
            // These replacements run once; after them no "???" is left, so a second call would
            // leave the names unchanged.
            strCertServer = strCertServer.Replace("???", strDC);
            strCA = strCA.Replace("???", strDC);
            strCertFile = strCertFile.Replace("???", strDC);
            // The chain file is looked up relative to the current directory.
            if (!(File.Exists(strCertFile))) { ShowUsage("*** Certificate File " + strCertFile + " does not exist ***"); };

            LogMsg("ParseArguments: strDC=" + strDC);
            LogMsg("ParseArguments: strCertFile=" + strCertFile);

            IPGlobalProperties IPC = IPGlobalProperties.GetIPGlobalProperties();
            // The full name decides which certificate MoveCert picks, e.g. host "srv1" in domain
            // "corp" gives "srv1.corp", and a workgroup machine gives just "srv1".
            if (IPC.DomainName != "")
            { strServerName = IPC.HostName + "." + IPC.DomainName; }
            else
            { strServerName = IPC.HostName; }

            LogMsg("ParseArguments: strServerName=" + strServerName);

            // Compares in lower case, so domain names with any capitalisation are refused.
            if (IPC.DomainName.ToLower().Contains("intensive.int"))
            {
                ShowUsage("*** This utility should not be run on machines that are members of a ???.Intensive.int domain ***");
            }


            strOSver = "Unsupported OS";
            OperatingSystem osInfo = System.Environment.OSVersion;
            LogMsg("ParseArguments: OS=" + osInfo.Version.ToString());

            // Major 5 with minor 2 maps to "2003", other major-5 versions are refused, and every
            // major-6 version maps to "2008".
            switch (osInfo.Version.Major)
            {
                case 5:
                    if (osInfo.Version.Minor == 2)
                    {
                        strOSver = "2003";
                    }
                    else
                    {
                        ShowUsage("*** Windows 2000 OS is not supported by this utility ***");
                    }
                    break;

                case 6:
                    strOSver = "2008";
                    break;

                default:
                    ShowUsage("*** OS is not supported by this utility ***");
                    break;
            }
            LogMsg("ParseArguments: strOSver=" + strOSver);
        }	// end ParseArguments


        /// <summary>
        /// Send usage message to console and quit
        /// </summary>
        private static void ShowUsage(String s)
        {
            Console.WriteLine(s);
            Console.WriteLine(" ");
            Console.WriteLine(" ");
            Console.WriteLine("SCOMCert v1.0 -- installs PKI Cert for SCOM communications");
            Console.WriteLine(" ");
            Console.WriteLine("   This utility should only run on machines that are in a WORKGROUP or");
            Console.WriteLine("   in a customer domain.  It should NOT be run if the machine is a ");
            Console.WriteLine("   member of a ???.intensive.int domain.");
            Console.WriteLine(" ");
            Console.WriteLine(" ");
            Console.WriteLine("usage: SCOMCert <datacenter> [/v]");
            Console.WriteLine(" ");
            Console.WriteLine("    <datacenter>    REQUIRED: the data center identifier; e.g, DFW, IAD, ...");
            Console.WriteLine("    /v              OPTIONAL: verbose logging");
            Console.WriteLine(" ");

            // Ends the process with exit code 1, so callers never get control back.
            Environment.Exit(1);

        }	// end ShowUsage


        /// <summary>
        /// Imports every certificate in the chain file and adds each one to the machine's trusted
        /// root store; OpenExistingOnly needs the store to exist already, and no exception here is
        /// caught.
        /// </summary>
        private static void InstallCA(String cafile)
        {
            LogMsg("InstallCA(" + cafile + ")");
            X509Certificate2Collection ics = new X509Certificate2Collection();
            LogMsg("InstallCA: importing CA chain from file");
            ics.Import(cafile);
            LogMsg("InstallCA: Opening Cert Store(Trusted Root Certification Authorities)");
            X509Store itcs = new X509Store(StoreName.Root,StoreLocation.LocalMachine);
            itcs.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            
            foreach (X509Certificate2 cs in ics)
            {
                LogMsg("InstallCA: adding CA chain to store");
                itcs.Add(cs);
            }
            LogMsg("InstallCA: closing cert store");
            itcs.Close();
        }


        /// <summary>
        /// Blocks until the browser exits and returns true whenever it started and exited, whether
        /// or not a certificate was issued; it returns false only when starting or waiting throws.
        /// </summary>
        private static bool InstallCert(String s)
        {
            LogMsg("InstallCert(" + s + ")");

            // launch IE to obtain web access for cert import
            Process P = new Process();
            P.StartInfo.FileName = @"C:\Program Files\Internet Explorer\iexplore.exe";
            // The machine's full name goes in the query string as "s".
            P.StartInfo.Arguments = "https://" + strCertServer + "/certsrv/certreq.asp?s=" + s;
            try
            {
                LogMsg("InstallCert: Running " + P.StartInfo.FileName + " " + P.StartInfo.Arguments);
                P.Start();
                P.WaitForExit();
                P.Close();
                P.Dispose();
                return true;
            }
            catch (Exception)
            {
                P.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Move cert from current user store to machine store; returns false if no cert matched
        /// </summary>
        private static bool MoveCert(String svr)
        {
            bool bFound = false;

            // Subjects are compared whole and in lower case, so "CN=Srv1.Corp" matches
            // "cn=srv1.corp", but a subject with more name parts does not.
            String CertDN = "cn=" + svr.ToLower();
            LogMsg("MoveCert(" + CertDN + ")");

            X509Certificate2Collection cs = new X509Certificate2Collection();

            // Open CurrentUser store
            LogMsg("MoveCert: Opening Personal Store");
            X509Store csuser = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            csuser.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            // Open Local Machine store
            LogMsg("MoveCert: Opening Machine Store");
            X509Store csmach = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            csmach.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);

            LogMsg("MoveCert: Looping through User Certs");
            // The loop walks this copy while certificates are removed from the user store.
            cs.AddRange(csuser.Certificates);
            foreach (X509Certificate2 c in cs)
            {
                LogMsg("MoveCert: cert=" + c.Subject.ToLower());
                if (c.Subject.ToLower() == CertDN)
                {
                    LogMsg("MoveCert: Adding cert to Local Machine store");
                    // Each match is added to the machine store, taken from the user store and
                    // exported; with several matches each export overwrites the same PFX, so the
                    // last match is the one imported.
                    csmach.Add(c);
                    LogMsg("MoveCert: Removing cert from User store");
                    csuser.Remove(c);
                    ExportCert(c);
                    bFound = true;
                }
            }

            LogMsg("MoveCert: closing cert stores");
            csuser.Close();
            csmach.Close();
            return bFound;
        }   // end MoveCert



        private static void ExportCert(X509Certificate2 c)
        {

            // export cert to pfx

            LogMsg("ExportCert: Exporting Cert");
            // Exports with the private key in PFX form, protected by strPassword.
            byte[] b = c.Export(X509ContentType.Pfx, strPassword);

            LogMsg("ExportCert: Opening pfx output file");
            // FileMode.Create replaces any PFX left from an earlier run.
            BinaryWriter bw = new BinaryWriter(File.Open(strPFX, FileMode.Create));

            LogMsg("ExportCert: Writing to file");
            bw.Write(b);
            bw.Close();
        }

        private static void ImportCertIntoSCOM(String pfxFile)
        {
            LogMsg("ImportCertIntoSCOM(" + pfxFile + ")");

            // launch MOMCertImport
            Process P = new Process();
            P.StartInfo.FileName = @"MOMCertImport.exe";
            P.StartInfo.Arguments = pfxFile + " /Password " + strPassword;
            P.StartInfo.CreateNoWindow = true;
            // The tool is started directly, with no shell, in no new window, and its output is not
            // captured.
            P.StartInfo.UseShellExecute = false;
            P.StartInfo.RedirectStandardOutput = false;
            P.StartInfo.RedirectStandardError = false;
            try
            {
                // The password is replaced by "****" in this log line but is still passed to the
                // tool itself.
                LogMsg("ImportCertIntoSCOM: Running " + P.StartInfo.FileName + " " + pfxFile + " /Password ****");
                P.Start();
                P.WaitForExit();
                P.Close();
                P.Dispose();
            }
            catch (Exception)
            {
                Console.WriteLine("   *** Unable to start " + P.StartInfo.FileName + " ***");
                P.Dispose();
            }
            LogMsg("ImportCertIntoSCOM: Deleting " + strPFX);
            // The PFX is deleted even if the import process failed to start.
            File.Delete(strPFX);
        }


        /// <summary>
        /// Logger
        /// </summary>
        private static void LogMsg(String s)
        {
            // Output depends only on the "/v" flag set in ParseArguments.
            if(bVerbose)
            {
                Console.WriteLine(s);
            }
        }	// end LogMsg

    }	// end Class
}   // end Namespace
