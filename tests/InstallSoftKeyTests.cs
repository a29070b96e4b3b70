using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Gardalor.ClientServer;
using Gardalor.ServerCore;
using Gardalor.Stubs;
using Xunit;

namespace Gardalor.Tests
{
    public class InstallSoftKeyTests
    {
        private static string Request(string userName, string password, byte[] bytes)
        {
            // Names and passwords go in unescaped, so they must not hold quotes or backslashes.
            // Base64 needs no escaping.
            return "{\"Type\":\"InstallSoftKeyRequest\",\"Id\":\"" + Guid.NewGuid() + "\",\"AuthInfo\":{\"UserName\":\"" + userName
                + "\",\"Password\":\"" + password + "\"},\"Bytes\":\"" + Convert.ToBase64String(bytes) + "\"}";
        }

        private static byte[] ZipOfTwoUpdates()
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "0", "1" })
                {
                    using (Stream entry = archive.CreateEntry(name).Open())
                    {
                        entry.Write(Encoding.UTF8.GetBytes("<update>" + name + "</update>"));
                    }
                }
            }
            // ToArray is read only after the archive is disposed, because the zip directory is
            // written on dispose. ToArray still works on the closed MemoryStream.
            return zip.ToArray();
        }

        [Fact]
        public void AUserWhoMayConfigureGetsTheHaspRuntimesRefusal()
        {
            // Correct credentials pass authorization and reach the key runtime, which answers
            // KeyNotFound with no key attached. A wrong password is refused before that.
            Assert.Equal(new[] { "{\"Error\":\"KeyNotFound\"}" }, TestServer.Send(Request("admin", "admin", ZipOfTwoUpdates())));
            Assert.Equal(new[] { "{\"Error\":\"Access denied: InstallSoftKeyRequestProcessor\"}" }, TestServer.Send(Request("admin", "wrong", ZipOfTwoUpdates())));
        }

        [Fact]
        public void TheProcessorRefusesAnotherEditionAnUnknownUserAndAUserWithoutConfigureRights()
        {
            GardalorSettings settings = TestServer.Settings;
            // Calls the processor directly, so failures surface as exceptions rather than error
            // lines.
            Func<string, string, Exception> run = (userName, password) => Assert.ThrowsAny<Exception>(() =>
                RequestDispatcher.Execute(new InstallSoftKeyRequestProcessor(null, new SettingsAuthorizator(settings)),
                    new InstallSoftKeyRequest { Id = Guid.NewGuid(), AuthInfo = new AuthInfo { UserName = userName, Password = password }, Bytes = ZipOfTwoUpdates() }, null));

            Assert.IsType<ServerAccessDeniedException>(run("nobody", "admin"));
            Assert.IsType<ServerAccessDeniedException>(run("operator", "operator"));
            // Edition is changed on the settings shared with every test, so finally must restore
            // it.
            settings.Edition = "Demo";
            try
            {
                Assert.Equal(Localization.Strings.ServerLib.IncorrectCounters, run("admin", "admin").Message);
            }
            finally
            {
                settings.Edition = "Standard";
            }
        }
    }
}
