/*
 * Registers the SDK's Silverlight and server library folders under AssemblyFoldersEx registry keys
 * in HKLM, and removes them again on rollback or uninstall. The constructor builds the
 * version-specific key names and Program Files paths once. Install then creates one subkey per
 * library set and stores the folder path as its default value. Rollback and Uninstall delete the
 * same subkeys. Registry errors are swallowed, so a missing root key leaves that entry unwritten
 * without failing the installer.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using System.Collections;

namespace CALNOREN.Interlink.SDK
{
	[RunInstaller(true)]
	public partial class RegisterSDK : Installer
	{
		private static string CoreVersion = "1.0";

		private string SilverlightRoot = @"SOFTWARE\Microsoft\Microsoft SDKs\Silverlight\v4.0\AssemblyFoldersEx";
		private string keyName_x86 = @"SOFTWARE\Microsoft\.NETFramework\v{0}.{1}.{2}\AssemblyFoldersEx"; 
		private string keyName_x64 = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework\v{0}.{1}.{2}\AssemblyFoldersEx";

		private string ServerRoot = String.Empty;

		private string SilverlightRegKey = "CALNOREN Interlink v{0} SDK Silverlight Libraries";
		private string SilverlightPath = @"Brightpath SDKs\Interlink\v{0}\Libraries\Silverlight";
		
		private string ServerRegKey = "CALNOREN Interlink v{0} SDK Server Libraries";
		private string ServerPath = @"Brightpath SDKs\Interlink\v{0}\Libraries\Server";

		public RegisterSDK()
		{
			InitializeComponent();

            CoreVersion = this.GetType().Assembly.GetName().Version.ToString(2);

			// Environment.Version is the running CLR version, so 4.0.30319 gives the key
			// ...\v4.0.30319\AssemblyFoldersEx, placed under Wow6432Node on 64-bit systems.
			if (Environment.Is64BitOperatingSystem)
            {
                ServerRoot = string.Format(keyName_x64, Environment.Version.Major, Environment.Version.Minor, Environment.Version.Build);
            }
            else
            {
                ServerRoot = string.Format(keyName_x86, Environment.Version.Major, Environment.Version.Minor, Environment.Version.Build);
            }

			// The {0} placeholders must be filled before the paths are combined below.
			SilverlightRegKey = string.Format(SilverlightRegKey, CoreVersion);
			SilverlightPath = string.Format(SilverlightPath, CoreVersion);

			ServerRegKey = string.Format(ServerRegKey, CoreVersion);
			ServerPath = string.Format(ServerPath, CoreVersion);
			
			string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			
			SilverlightPath = Path.Combine(progFiles, SilverlightPath);
			ServerPath = Path.Combine(progFiles, ServerPath);
		}

		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);

			this.AddReferenceLookUp(SilverlightRoot, SilverlightRegKey, SilverlightPath);
			this.AddReferenceLookUp(ServerRoot, ServerRegKey, ServerPath);
		}

		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);

			this.RemoveReferenceLookUp(SilverlightRoot, SilverlightRegKey);
			this.RemoveReferenceLookUp(ServerRoot, ServerRegKey);
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);

			this.RemoveReferenceLookUp(SilverlightRoot, SilverlightRegKey);
			this.RemoveReferenceLookUp(ServerRoot, ServerRegKey);
		}

		/// <summary>
		/// Does nothing if rootKey does not already exist, because OpenSubKey returns null rather
		/// than creating it. Both keys are closed in finally blocks even when a write fails.
		/// </summary>
		private void AddReferenceLookUp(string rootKey, string subKey, string path)
		{
			RegistryKey root = null;
			try
			{
				root = Registry.LocalMachine.OpenSubKey(rootKey, true);

				if (root != null)
				{
					RegistryKey key = null;

					try
					{
						key = root.CreateSubKey(subKey);

						// The empty name targets the key's default value, which holds the library
						// folder.
						key.SetValue("", path);
					}
					catch { }
					finally
					{
						if (key != null)
						{
							key.Close(); key = null;
						}
					}
				}
			}
			catch { }
			finally
			{
				if (root != null)
				{
					root.Close(); root = null;
				}
			}
		}

		private void RemoveReferenceLookUp(string rootKey, string subKey)
		{
			RegistryKey root = null;
			try
			{
				root = Registry.LocalMachine.OpenSubKey(rootKey, true);

				if (root != null)
				{
					try
					{
						// If the subkey is absent, the thrown exception is caught, so removing an
						// unregistered entry does not fail.
						root.DeleteSubKeyTree(subKey);
					}
					catch { }
				}
			}
			catch { }
			finally
			{
				if (root != null)
				{
					root.Close(); root = null;
				}
			}
		}
	}
}
