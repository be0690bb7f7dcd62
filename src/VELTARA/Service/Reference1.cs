namespace VELTARA.Service {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    internal delegate void UploadCompletedEventHandler(object sender, UploadCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    internal delegate void DownloadForVerificationCompletedEventHandler(object sender, DownloadForVerificationCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.81.0")]
    internal delegate void DownloadCompletedEventHandler(object sender, DownloadCompletedEventArgs e);
}
