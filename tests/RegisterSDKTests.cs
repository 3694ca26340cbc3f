using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CALNOREN.Interlink.SDK;
using Xunit;

namespace CALNOREN.Interlink.Tests
{
	// Runs the SDK installer as users do (mono installutil.exe) against a machine registry in a temporary
	// folder: Mono keeps Registry.LocalMachine under $MONO_REGISTRY_PATH/LocalMachine, one lower-case folder
	// per key, its values in values.xml.
	public class RegisterSDKTests : IDisposable
	{
		const string InstallUtil = "/usr/lib/mono/4.5/installutil.exe";
		const string SilverlightRoot = @"SOFTWARE\Microsoft\Microsoft SDKs\Silverlight\v4.0\AssemblyFoldersEx";
		const string SilverlightKey = "CALNOREN Interlink v1.0 SDK Silverlight Libraries";
		const string ServerKey = "CALNOREN Interlink v1.0 SDK Server Libraries";

		// Computed as the installer does, from the running CLR's version.
		static readonly string ServerRoot = string.Format(Environment.Is64BitOperatingSystem
			? @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v{0}.{1}.{2}\AssemblyFoldersEx"
			: @"SOFTWARE\Microsoft\.NETFramework\v{0}.{1}.{2}\AssemblyFoldersEx",
			Environment.Version.Major, Environment.Version.Minor, Environment.Version.Build);

		readonly string folder = Path.Combine(Path.GetTempPath(), "interlink-sdk-" + Guid.NewGuid().ToString("N"));
		readonly string registry;

		public RegisterSDKTests()
		{
			registry = Path.Combine(folder, "registry");
			Directory.CreateDirectory(registry);
			File.Copy(typeof(RegisterSDK).Assembly.Location, Path.Combine(folder, "CALNOREN.Interlink.SDK.dll"));
		}

		public void Dispose() => Directory.Delete(folder, true);

		[Fact]
		public void InstallRegistersBothLibraryFoldersAndUninstallRemovesThem()
		{
			Directory.CreateDirectory(KeyFolder(SilverlightRoot));
			Directory.CreateDirectory(KeyFolder(ServerRoot));

			Run("mono", InstallUtil + " CALNOREN.Interlink.SDK.dll");

			Assert.Equal(LibraryFolder("Silverlight"), DefaultValue(SilverlightRoot + @"\" + SilverlightKey));
			Assert.Equal(LibraryFolder("Server"), DefaultValue(ServerRoot + @"\" + ServerKey));

			// Mono's installutil calls Install for /u as well, so the installer's Uninstall is run the way
			// installutil /u runs it on .NET Framework.
			Run("csharp", "-r:System.Configuration.Install -r:CALNOREN.Interlink.SDK.dll -e \"new CALNOREN.Interlink.SDK.RegisterSDK().Uninstall(new System.Collections.Hashtable());\"");

			Assert.False(Directory.Exists(KeyFolder(SilverlightRoot + @"\" + SilverlightKey)));
			Assert.False(Directory.Exists(KeyFolder(ServerRoot + @"\" + ServerKey)));
			Assert.True(Directory.Exists(KeyFolder(ServerRoot)));
		}

		[Fact]
		public void InstallWritesNothingUnderAnAbsentRootKey()
		{
			Directory.CreateDirectory(KeyFolder(SilverlightRoot));

			Run("mono", InstallUtil + " CALNOREN.Interlink.SDK.dll");

			Assert.Equal(LibraryFolder("Silverlight"), DefaultValue(SilverlightRoot + @"\" + SilverlightKey));
			Assert.False(Directory.Exists(KeyFolder(ServerRoot)));
		}

		static string LibraryFolder(string kind) =>
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Brightpath SDKs\Interlink\v1.0\Libraries\" + kind);

		string KeyFolder(string key) => Path.Combine(registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));

		string DefaultValue(string key) =>
			XDocument.Load(Path.Combine(KeyFolder(key), "values.xml")).Root.Elements("value").Single(v => (string)v.Attribute("name") == "").Value;

		// Runs in the dll's folder: installutil takes any argument that starts with '/' (an absolute path here)
		// for an option. It answers 0 even when an installer throws; its errors go to standard error.
		void Run(string program, string arguments)
		{
			var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			using (var process = Process.Start(start))
			{
				var errors = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0 && errors.Result == "", $"{program} {arguments}: {process.ExitCode}\n{output}{errors.Result}");
			}
		}
	}
}
