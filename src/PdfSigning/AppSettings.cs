/*
 * AppSettings reads and writes the program's settings as registry values through RegistryAccessor,
 * with every subkey and value name fetched from StringTable by number. The typed properties each
 * call ReadSetting with a SettingKey, cast the result to string and parse it, falling back to
 * false, 0 or null when a value is absent or unreadable. Proxy combines the host, port, bypass and
 * credential settings into one WebProxy. The certificate properties build a fresh SignerStore over
 * DataFolder on every access. ReadSetting and WriteSetting open at most one RegistryAccessor per
 * call and dispose it in a finally block, so no registry handle outlives a call.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace PdfSigning
{
    /// <summary>
    /// The class has no instance fields, so every property goes back to the registry or the data
    /// folder on each access. Two reads of the same property can therefore differ if the stored
    /// value changes in between.
    /// </summary>
    internal class AppSettings
    {
        private const string RootKey = "SOFTWARE\\VELTARA";
        private const string ConnectionKey = "SOFTWARE\\VELTARA\\Connection";
        private const string VSignKey = "SOFTWARE\\VELTARA\\vSign";
        private const string SignKey = "SOFTWARE\\VELTARA\\Sign";
        private const string CertCheckerKey = "SOFTWARE\\VELTARA\\CertChecker";
        private const string PdfKey = "SOFTWARE\\VELTARA\\Pdf";
        private const string CertificatesKey = "SOFTWARE\\VELTARA\\Certificates";
        private const string AppServiceKey = "SOFTWARE\\VELTARA\\AppService";

        /// <summary>
        /// Static field initializers run in textual order, so AppDataFolder must stay above
        /// DataFolder and CacheFolder. If it moved below them, they would pass null to
        /// Path.Combine, which throws, and the type initializer would fail. The base is the current
        /// user's roaming ApplicationData folder.
        /// </summary>
        public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                                                        StringTable.GetString(41646));
        public static readonly string DataFolder = Path.Combine(AppDataFolder, StringTable.GetString(41663));
        public static readonly string CacheFolder = Path.Combine(AppDataFolder, StringTable.GetString(41722));

        /// <summary>
        /// Each get constructs a new SignerStore over DataFolder, so a caller that needs one
        /// consistent view across several operations should keep the returned instance rather than
        /// reading the property again.
        /// </summary>
        public SignerStore Certificates
        {
            get
            {
                return new SignerStore(DataFolder);
            }
        }

        /// <summary>
        /// This returns the store's default entry only when DefaultIndex is zero or more. A
        /// negative index gives null. Any exception from building the store or indexing it is
        /// swallowed and also gives null, so the caller cannot tell "no default" from a failure.
        /// </summary>
        public AppearanceOption CurrentCertificate
        {
            get
            {
                try
                {
                    SignerStore store = new SignerStore(DataFolder);
                    if (store.DefaultIndex >= 0)
                    {
                        return store[store.DefaultIndex];
                    }
                }
                catch {}
                return null;
            }            
        }

        /// <summary>
        /// The stored value must be a string or null: the (string) cast accepts both, but any other
        /// stored type throws InvalidCastException, and that is not caught here. bool.TryParse
        /// accepts "True" or " false " in any case and ignores surrounding spaces. "1", "yes" or a
        /// missing value all yield false.
        /// </summary>
        public bool UseProxy
        {
            get
            {
                object value = ReadSetting(SettingKey.UseProxy);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        /// <summary>
        /// This uses the same parse rules as UseProxy. Proxy never reads this flag, so deciding
        /// between this and an explicit proxy is left to the caller.
        /// </summary>
        public bool UseSystemProxy
        {
            get
            {
                object value = ReadSetting(SettingKey.UseSystemProxy);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        /// <summary>
        /// Proxy checks this flag before it attaches credentials. When the flag is false, the
        /// stored user name and password are ignored even if both are present.
        /// </summary>
        public bool UseProxyCredentials
        {
            get
            {
                object value = ReadSetting(SettingKey.UseProxyCredentials);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        /// <summary>
        /// Proxy copies this value onto the WebProxy it builds, so a missing or unparsable value
        /// means local addresses also go through the proxy.
        /// </summary>
        public bool BypassProxyOnLocal
        {
            get
            {
                object value = ReadSetting(SettingKey.BypassProxyOnLocal);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        /// <summary>
        /// This uses the same rules as the other flags: only a string that bool.TryParse reads as
        /// true enables it. Anything else, including a missing value, leaves the feature off.
        /// </summary>
        public bool EnableTimestamp
        {
            get
            {
                object value = ReadSetting(SettingKey.EnableTimestamp);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        /// <summary>
        /// As with the other flags, revocation checking is off unless the stored string parses as
        /// true.
        /// </summary>
        public bool CheckRevocation
        {
            get
            {
                object value = ReadSetting(SettingKey.CheckRevocation);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        public bool UseOcsp
        {
            get
            {
                // A missing value checks revocation through CRLs, not OCSP.
                object value = ReadSetting(SettingKey.UseOcsp);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        public string[] ExtraCrlPaths
        {
            get
            {
                // Entries are split on '|' and empty entries are dropped, so "a.crl||b.crl|" gives
                // ["a.crl", "b.crl"]. A missing value makes Split throw, and that exception is
                // caught, so the result is null rather than an empty array. Callers must handle
                // null.
                try
                {
                    return ((string)ReadSetting(SettingKey.ExtraCrlPaths)).Split(new char[1] { '|' },
                                                                                                                           StringSplitOptions.RemoveEmptyEntries);
                }
                catch {}
                return null;
            }
        }

        /// <summary>
        /// int.TryParse with default styles allows a sign and surrounding spaces, so " 3 " gives 3
        /// and "-1" gives -1, while "3.0", "" or a missing value gives 0. Negative counts are
        /// passed through unchanged, so callers must not assume the result is at least zero.
        /// </summary>
        public int RetryCount
        {
            get
            {
                string countText = (string)ReadSetting(SettingKey.RetryCount);
                int count = 0;
                if (int.TryParse(countText, out count))
                {
                    return count;
                }
                return 0;
            }
        }

        /// <summary>
        /// This returns the raw stored string without validation, and it is null whenever
        /// ReadSetting returns null.
        /// </summary>
        public string TimestampUrl
        {
            get { return (string)ReadSetting(SettingKey.TimestampUrl); }
        }

        public string ProxyHost
        {
            get { return (string)ReadSetting(SettingKey.ProxyHost); }
        }

        /// <summary>
        /// The port is parsed like RetryCount, with 0 meaning missing or unparsable. No range check
        /// is made here, so "70000" comes back as 70000.
        /// </summary>
        public int ProxyPort
        {
            get
            {
                string portText = (string)ReadSetting(SettingKey.ProxyPort);
                int port = 0;
                if (int.TryParse(portText, out port))
                {
                    return port;
                }
                return 0;
            }
        }

        public string ProxyUserName
        {
            get { return (string)ReadSetting(SettingKey.ProxyUserName); }
        }

        /// <summary>
        /// This returns the stored string with no transformation in this class. Proxy reads the
        /// same value directly through ReadSetting rather than through this property.
        /// </summary>
        public string ProxyPassword
        {
            get { return (string)ReadSetting(SettingKey.ProxyPassword); }
        }

        /// <summary>
        /// This uses the same parse rules as the other flags, so the preview stays off unless the
        /// stored string parses as true.
        /// </summary>
        public bool EnablePdfPreview
        {
            get
            {
                object value = ReadSetting(SettingKey.EnablePdfPreview);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        public string FileServiceUrl
        {
            get { return (string)ReadSetting(SettingKey.FileServiceUrl); }
        }

        /// <summary>
        /// Only a stored string that parses as true enables this. Anything else, including a
        /// missing value, yields false.
        /// </summary>
        public bool UseHttpTransfer
        {
            get
            {
                object value = ReadSetting(SettingKey.UseHttpTransfer);
                bool enabled = false;
                if (bool.TryParse((string)value, out enabled))
                {
                    return enabled;
                }
                return false;
            }
        }

        /// <summary>
        /// Like FileServiceUrl, this returns the raw stored string with no validation.
        /// </summary>
        public string HttpUploadUrl
        {
            get { return (string)ReadSetting(SettingKey.HttpUploadUrl); }
        }

        /// <summary>
        /// A proxy is built only from a complete host and port pair. An empty host, an empty port
        /// or a port that is not an integer each give null. UseProxy and UseSystemProxy are not
        /// consulted, so a non-null result does not mean a proxy should be used. The locals address
        /// and str2 are reused later for the user name and password.
        /// </summary>
        public WebProxy Proxy
        {
            get
            {
                string address = (string)ReadSetting(SettingKey.ProxyHost);
                if (string.IsNullOrEmpty(address))
                {
                    return null;
                }
                string str2 = (string)ReadSetting(SettingKey.ProxyPort);
                if (string.IsNullOrEmpty(str2))
                {
                    return null;
                }
                int port = 0;
                if (!int.TryParse(str2, out port))
                {
                    return null;
                }
                // If the host and port are present, say a host name with port "8080", the proxy is
                // created for that host on port 8080 before bypass and credentials are applied.
                WebProxy proxy = new WebProxy(address, port);
                proxy.BypassProxyOnLocal = this.BypassProxyOnLocal;
                // Credentials are attached only when the flag is on and both the user name and the
                // password are non-empty. With a user name but an empty password, the proxy is
                // returned with no credentials set rather than with partial ones.
                if (this.UseProxyCredentials)
                {
                    address = (string)ReadSetting(SettingKey.ProxyUserName);
                    str2 = (string)ReadSetting(SettingKey.ProxyPassword);
                    if (!string.IsNullOrEmpty(address))
                    {
                        if (!string.IsNullOrEmpty(str2))
                        {
                            proxy.Credentials = new NetworkCredential(address, str2);
                        }
                    }
                }
                return proxy;
            }
        }

        /// <summary>
        /// Each SettingKey maps to one registry subkey and one value name. The proxy settings share
        /// subkey 40880, the timestamp settings 41135, the revocation settings 41206, and the
        /// preview and transfer settings 41433. An unlisted key falls to the default branch and
        /// returns null without opening the registry. Exceptions from opening or reading propagate
        /// to the caller, since there is no catch.
        /// </summary>
        public static object ReadSetting(SettingKey key)
        {
            RegistryAccessor registry = null;
            object value = null;
            try
            {
                // This switch and the one in WriteSetting must keep the same key-to-location
                // pairs. A SettingKey added to only one of them reads back as null or is silently
                // not written.
                switch (key)
                {
                    case SettingKey.UseProxy:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(40929));
                        break;
                    case SettingKey.UseSystemProxy:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(40958));
                        break;
                    case SettingKey.UseProxyCredentials:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(40989));
                        break;
                    case SettingKey.BypassProxyOnLocal:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(41028));
                        break;
                    case SettingKey.ProxyHost:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(41061));
                        break;
                    case SettingKey.ProxyPort:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(41080));
                        break;
                    case SettingKey.ProxyUserName:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(41093));
                        break;
                    case SettingKey.ProxyPassword:
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        value = registry.GetValue(StringTable.GetString(41114));
                        break;
                    case SettingKey.EnableTimestamp:
                        registry = new RegistryAccessor(StringTable.GetString(41135));
                        value = registry.GetValue(StringTable.GetString(41172));
                        break;
                    case SettingKey.TimestampUrl:
                        registry = new RegistryAccessor(StringTable.GetString(41135));
                        value = registry.GetValue(StringTable.GetString(41185));
                        break;
                    case SettingKey.CheckRevocation:
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        value = registry.GetValue(StringTable.GetString(41257));
                        break;
                    case SettingKey.UseOcsp:
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        value = registry.GetValue(StringTable.GetString(41308));
                        break;
                    case SettingKey.RetryCount:
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        value = registry.GetValue(StringTable.GetString(41375));
                        break;
                    case SettingKey.ExtraCrlPaths:
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        value = registry.GetValue(StringTable.GetString(41404));
                        break;
                    case SettingKey.EnablePdfPreview:
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        value = registry.GetValue(StringTable.GetString(41482));
                        break;
                    case SettingKey.FileServiceUrl:
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        value = registry.GetValue(StringTable.GetString(41517));
                        break;
                    case SettingKey.UseHttpTransfer:
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        value = registry.GetValue(StringTable.GetString(41548));
                        break;
                    case SettingKey.HttpUploadUrl:
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        value = registry.GetValue(StringTable.GetString(41585));
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // If the RegistryAccessor constructor throws, registry is still null, so this
                // check keeps the finally block from raising a second exception that would hide
                // the first.
                if (registry != null)
                {
                    registry.Dispose();
                }
            }
            return value;
        }

        /// <summary>
        /// The value is passed through unchanged. Every reader casts the stored value to string and
        /// parses it, so callers should write strings such as "True" or "8080". A value that reads
        /// back as another type would make the typed properties throw on the cast. An unknown key
        /// writes nothing and reports nothing.
        /// </summary>
        public static void WriteSetting(SettingKey key, object value)
        {
            RegistryAccessor registry = null;
            try
            {
                switch (key)
                {
                    case SettingKey.UseProxy:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(40929), value);
                        break;
                    }
                    case SettingKey.UseSystemProxy:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(40958), value);
                        break;
                    }
                    case SettingKey.UseProxyCredentials:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(40989), value);
                        break;
                    }
                    case SettingKey.BypassProxyOnLocal:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(41028), value);
                        break;
                    }
                    case SettingKey.ProxyHost:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(41061), value);
                        break;
                    }
                    case SettingKey.ProxyPort:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(41080), value);
                        break;
                    }
                    case SettingKey.ProxyUserName:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(41093), value);
                        break;
                    }
                    case SettingKey.ProxyPassword:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(40880));
                        registry.SetValue(StringTable.GetString(41114), value);
                        break;
                    }
                    case SettingKey.EnableTimestamp:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41135));
                        registry.SetValue(StringTable.GetString(41172), value);
                        break;
                    }
                    case SettingKey.TimestampUrl:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41135));
                        registry.SetValue(StringTable.GetString(41185), value);
                        break;
                    }
                    case SettingKey.CheckRevocation:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        registry.SetValue(StringTable.GetString(41257), value);
                        break;
                    }
                    case SettingKey.UseOcsp:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        registry.SetValue(StringTable.GetString(41308), value);
                        break;
                    }
                    case SettingKey.RetryCount:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        registry.SetValue(StringTable.GetString(41375), value);
                        break;
                    }
                    case SettingKey.ExtraCrlPaths:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41206));
                        registry.SetValue(StringTable.GetString(41404), value);
                        break;
                    }
                    case SettingKey.EnablePdfPreview:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        registry.SetValue(StringTable.GetString(41482), value);
                        break;
                    }
                    case SettingKey.FileServiceUrl:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        registry.SetValue(StringTable.GetString(41517), value);
                        break;
                    }
                    case SettingKey.UseHttpTransfer:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        registry.SetValue(StringTable.GetString(41548), value);
                        break;
                    }
                    case SettingKey.HttpUploadUrl:
                    {
                        registry = new RegistryAccessor(StringTable.GetString(41433));
                        registry.SetValue(StringTable.GetString(41585), value);
                        break;
                    }
                    default:
                        break;
                }
            }
            finally
            {
                // Disposal runs whether SetValue succeeds or throws, and any exception still
                // reaches the caller after the accessor is released.
                if (registry != null)
                {
                    registry.Dispose();
                }
            }
        }

    }
}
