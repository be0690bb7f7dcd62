// Does what a COM host does with the library: creates CryptoLib02.CryptoApi, calls one ICryptoApi
// method with the arguments given, prints the return code and the Get* results, and keeps a
// message loop while a modeless form is open.
using System;
using System.Threading;
using System.Windows.Forms;
using CryptoLib02;

internal static class Program
{
    /// <summary>
    /// STAThread puts the main thread in a single-threaded apartment, which Windows Forms needs for
    /// any form the library opens, ShowSetting's included.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: ComHost ShowSetting | Sign session file extParam [sigType] [remoteSign] | Verify session file prms [remote]");
            Console.Error.WriteLine("       | SignMsg base64 | VerifyMsg base64Content base64Signature");
            Console.Error.WriteLine("       | SignOfficeDocument session file extParam [remoteSign] | VerifyOfficeDocument session file prms [remote]");
            // Exit code 2 marks a usage error or unknown method; a call that returns normally ends
            // with 0.
            return 2;
        }
        ICryptoApi api = new CryptoApi();
        string method = args[0];
        // Missing arguments become empty strings, so "Sign s f" passes "" as extParam and 0 for
        // sigType and remoteSign.
        Func<int, string> arg = i => i < args.Length ? args[i] : "";
        // Missing numeric arguments read as 0, but text that is present and not an integer makes
        // int.Parse throw.
        Func<int, int> number = i => i < args.Length ? int.Parse(args[i]) : 0;
        // Stays null for the methods that return nothing, so only Sign, SignMsg and
        // SignOfficeDocument print a "Return:" line.
        int? result = null;
        switch (method)
        {
            case "ShowSetting":
                api.ShowSetting();
                break;
            case "Sign":
                result = api.Sign(arg(1), arg(2), arg(3), number(4), number(5));
                break;
            case "Verify":
                api.Verify(arg(1), arg(2), arg(3), number(4));
                break;
            case "SignMsg":
                result = api.SignMsg(arg(1));
                break;
            case "VerifyMsg":
                api.VerifyMsg(arg(1), arg(2));
                break;
            case "SignOfficeDocument":
                result = api.SignOfficeDocument(arg(1), arg(2), arg(3), number(4));
                break;
            case "VerifyOfficeDocument":
                api.VerifyOfficeDocument(arg(1), arg(2), arg(3), number(4));
                break;
            default:
                Console.Error.WriteLine("unknown method " + method);
                return 2;
        }
        // Pumps messages every 20 ms while any form is open; without this loop the process would
        // print the Get* results and exit while a modeless form the call opened was still showing.
        while (Application.OpenForms.Count > 0)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        if (result.HasValue)
        {
            Console.WriteLine("Return: " + result.Value);
        }
        // The Get* getters are read only after every open form has closed.
        Console.WriteLine("GetErrorDescription: " + api.GetErrorDescription());
        Console.WriteLine("GetUploadResultJson: " + api.GetUploadResultJson());
        Console.WriteLine("GetMsgSignature: " + api.GetMsgSignature());
        Console.WriteLine("GetFileName: " + api.GetFileName());
        Console.WriteLine("GetSignedFileName: " + api.GetSignedFileName());
        return 0;
    }
}
