using System;
using System.IO;
using System.Net;
using System.Text;
using DiagramDesigner.Infrastructure;
using IniParser;
using MainHelpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DiagramDesigner.Tests
{
    public class SettingFileTests
    {
        [Fact]
        public void DesignerSettings_AreReadFromTheUsersFileWithDefaultsForMissingKeys_AndSavedBack()
        {
            // TestEnvironment wrote DiagramZoom and CertificateThumbprint only.
            var settings = Settings.Instance;
            Assert.Equal(80, settings.DiagramZoom);
            Assert.Equal("AB12", settings.CertificateThumbprint);
            Assert.Equal(5, settings.SettingAutoSaveValue);

            settings.SettingAutoSaveValue = 7;
            settings.Save();

            var saved = JObject.Parse(File.ReadAllText(Paths.FileDesignerSetting, Encoding.UTF8));
            Assert.Equal(7, (int)saved["SettingAutoSaveValue"]);
            Assert.Equal(80, (int)saved["DiagramZoom"]);
            settings.SettingAutoSaveValue = 5;
            settings.Save();
        }

        [Fact]
        public void ProxySettings_AreReadFromProxyIni_GiveTheManualProxy_AndAreSavedBack()
        {
            File.WriteAllText(Paths.FileProxy,
                "[Main]\r\nNoProxy=False\r\nSystemProxy=False\r\nManualProxy=True\r\nAddress=127.0.0.1\r\nPort=3128\r\nType=0\r\n" +
                "Authentication=True\r\nUsername=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("robot")) + "\r\nPassword=\r\n");

            ProgramProxy.Setting.Initialize();
            var proxy = (WebProxy)ProgramProxy.Setting.GetWebProxy("http://orchestrator.example/api");

            Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Address);
            Assert.Equal("robot", ((NetworkCredential)proxy.Credentials).UserName);

            ProgramProxy.Setting.Username = "designer";
            ProgramProxy.Setting.Port = 8080;
            ProgramProxy.Setting.SaveSetting();
            var data = new FileIniDataParser().ReadFile(Paths.FileProxy, Encoding.UTF8);
            Assert.Equal("8080", data["Main"]["Port"]);
            Assert.Equal("designer", Encoding.UTF8.GetString(Convert.FromBase64String(data["Main"]["Username"])));
        }
    }
}
