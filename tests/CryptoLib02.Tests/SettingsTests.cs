/*
 * Checks that SignerStore writes its appearance templates and default index to its XML file with
 * no explicit save call, and that AppSettings reads back values written with WriteSetting.
 * Template fills every field except ShowSubjectDetails, so a reloaded entry can be compared field
 * by field. The second test reads the retry count, the timestamp flag, the CRL paths, and a proxy
 * built from host, port and credential settings.
 */
using System.IO;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    public class SettingsTests
    {
        private static AppearanceOption Template(string name, int page)
        {
            AppearanceOption option = new AppearanceOption(name, "/tmp/" + name + ".png");
            option.DisplayMode = 2;
            option.ShowSignerName = true;
            option.ShowExtraText = true;
            option.ExtraText = "Giám đốc";
            option.Page = page;
            option.PositionX = 12.5f;
            option.PositionY = 80f;
            option.Width = 160;
            option.Height = 60;
            option.Rotation = 3;
            return option;
        }

        [Fact]
        public void SignerStoreKeepsTemplatesAndTheDefault()
        {
            string file = Path.Combine(TestFiles.NewFolder(), "templates.xml");
            SignerStore store = new SignerStore(file);
            // The true argument makes this entry the default; the later adds leave the default
            // where it is.
            store.Add(Template("first", 1), true);
            store.Add(Template("second", 2), false);
            store.Add(Template("third", 3));
            Assert.Equal(0, store.DefaultIndex);

            store[1] = Template("changed", 0);
            store.DefaultIndex = 2;
            // Removing index 0 shifts the rest down, so the default moves from 2 to 1 and "third"
            // becomes index 1.
            store.RemoveAt(0);

            // A new store over the same file sees every edit, so each one has already been written
            // out.
            SignerStore fresh = new SignerStore(file);
            Assert.Equal(2, fresh.Count);
            Assert.Equal(1, fresh.DefaultIndex);
            Assert.Equal("third", fresh[1].Name);
            AppearanceOption changed = fresh[0];
            Assert.Equal("changed", changed.Name);
            Assert.Equal("/tmp/changed.png", changed.ImagePath);
            Assert.Equal(2, changed.DisplayMode);
            Assert.True(changed.ShowSignerName);
            // ShowSubjectDetails was never set, so it must load as false.
            Assert.False(changed.ShowSubjectDetails);
            Assert.True(changed.ShowExtraText);
            Assert.Equal("Giám đốc", changed.ExtraText);
            Assert.Equal(0, changed.Page);
            Assert.Equal(12.5f, changed.PositionX);
            Assert.Equal(80f, changed.PositionY);
            Assert.Equal(160, changed.Width);
            Assert.Equal(60, changed.Height);
            Assert.Equal(3, changed.Rotation);

            fresh.DefaultIndex = 1;
            // Removing the default entry leaves no default, which is stored as -1.
            fresh.RemoveAt(1);
            Assert.Equal(-1, new SignerStore(file).DefaultIndex);

            // An entry without one of its flags still loads, and the file keeps every entry.
            fresh.Add(Template("fourth", 4));
            // One attribute is removed from the first entry's element. That entry still loads,
            // with ShowSignerName false.
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.Load(file);
            ((System.Xml.XmlElement)document.GetElementsByTagName(StringTable.GetString(40563))[0]).RemoveAttribute(StringTable.GetString(40614));
            document.Save(file);
            SignerStore edited = new SignerStore(file);
            Assert.Equal(2, edited.Count);
            Assert.False(edited[0].ShowSignerName);
            Assert.Equal("fourth", edited[1].Name);
        }

        [Fact]
        public void AppSettingsReadsBackWhatWasWritten()
        {
            AppSettings.WriteSetting(SettingKey.RetryCount, "3");
            AppSettings.WriteSetting(SettingKey.EnableTimestamp, "True");
            AppSettings.WriteSetting(SettingKey.ExtraCrlPaths, "a.crl||b.crl|");
            // The settings object is made once, and its Proxy reflects writes made after it was
            // created.
            AppSettings settings = new AppSettings();
            Assert.Equal(3, settings.RetryCount);
            Assert.True(settings.EnableTimestamp);
            // The empty parts between and after the '|' separators are dropped.
            Assert.Equal(new[] { "a.crl", "b.crl" }, settings.ExtraCrlPaths);

            AppSettings.WriteSetting(SettingKey.ProxyHost, "proxy.local");
            AppSettings.WriteSetting(SettingKey.ProxyPort, "80a");
            // A port that does not parse as a number gives no proxy.
            Assert.Null(settings.Proxy);

            AppSettings.WriteSetting(SettingKey.ProxyPort, "3128");
            AppSettings.WriteSetting(SettingKey.UseProxyCredentials, "True");
            AppSettings.WriteSetting(SettingKey.ProxyUserName, "user");
            AppSettings.WriteSetting(SettingKey.ProxyPassword, "");
            Assert.Equal(3128, settings.Proxy.Address.Port);
            // An empty password gives no credentials, even with UseProxyCredentials on and a user
            // name set.
            Assert.Null(settings.Proxy.Credentials);

            AppSettings.WriteSetting(SettingKey.ProxyPassword, "secret");
            Assert.Equal("secret", ((System.Net.NetworkCredential)settings.Proxy.Credentials).Password);
            AppSettings.WriteSetting(SettingKey.ProxyHost, "");
            // Clearing the host removes the proxy again.
            Assert.Null(settings.Proxy);
        }
    }
}
