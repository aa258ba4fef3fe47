using System.Diagnostics;
using System.IO;
using Xunit;

namespace DomainVpn.Tests
{
    public class PreviewTests
    {
        [Fact]
        public void RenderPreviewWritesEveryState()
        {
            string directory = Path.Combine(Path.GetTempPath(), "evritro-preview-" + Path.GetRandomFileName());
            string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "EvriTro.exe");
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --render-preview \"" + directory + "\"") { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(120000));
                Assert.Equal(0, process.ExitCode);
            }
            Assert.Contains("Rendering account", File.ReadAllText(Path.Combine(directory, "render.log")));
            foreach (string state in new[] { "login", "offline", "connecting", "connected", "recovering", "error", "account" })
                Assert.True(new FileInfo(Path.Combine(directory, state + ".png")).Length > 0, state);
        }
    }
}
