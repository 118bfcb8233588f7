/*
 * Removes one device's driver files from Windows. Unless "/silent" is the first argument, the user
 * confirms first. It scans the Windows inf folder for .inf files containing either of two
 * identifiers and deletes each with its .pnf, then deletes two driver .sys files, two firmware
 * folders and matching driver-store subfolders. Failures are shown in a message box, or rethrown
 * when silent.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DriverCleanup {
	class Program {
		[STAThread]
		static void Main(string[] args) {
			bool silentFlag = false;
			if (args != null && args.Length > 0 && args[0] == "/silent") {
				silentFlag = true;			
			}
			// Starts as Yes so that silent mode goes ahead without asking.
			DialogResult yn = DialogResult.Yes;
			if (!silentFlag) {
				yn = MessageBox.Show("This will erase the Mobile-Eyes driver files from your system.  Continue?", "Mobile-Eyes Driver Cleanup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);;
			}
			if (yn == DialogResult.Yes) {
				try {
					string systemRoot = Environment.GetEnvironmentVariable("WINDIR");
					string deviceStorePath = systemRoot + "\\inf";
					foreach (string devFile in Directory.GetFiles(deviceStorePath)) {
						string devLower = devFile.ToLower();
						if (devLower.EndsWith(".inf")) {
							StreamReader sr = new StreamReader(devLower);
							string contents = sr.ReadToEnd();
							sr.Close();
							if (MatchesDevice(contents)) {
								DeleteDevEntry(devLower);
							}
						}
					}
					
					// File.Delete does nothing for a missing file, so running the tool again does
					// not fail here.
					File.Delete(systemRoot + "\\System32\\drivers\\ALTELIO_ME.sys");
					File.Delete(systemRoot + "\\System32\\drivers\\ALTELIO_MEX.sys");
					DeleteFirmwareDir(systemRoot + "\\System32\\ALTELIO_ME");
					DeleteFirmwareDir(systemRoot + "\\System32\\ALTELIO_MEX");
					DeleteDriverDir(systemRoot + "\\System32\\DRVSTORE");	
					
					if (!silentFlag) {
						MessageBox.Show("Driver cleanup successful.");
					}
				} catch (Exception ex) {
					if (!silentFlag) {
						MessageBox.Show(ex.Message);
					} else {
						throw ex;
					}
				}
			}
		}

		static private void DeleteDriverDir(string path) {
			if (Directory.Exists(path)) {
				// The folder is searched with an upper-case and a lower-case name pattern. Files
				// are deleted before the folder because Directory.Delete throws on a non-empty
				// folder, and it would also throw on any nested subfolder.
				string[] dirs = Directory.GetDirectories(path, "ALTELIO_ME*");
				foreach (string installDir in dirs) {
					foreach (string file in Directory.GetFiles(installDir)) {
						File.Delete(file);
					}
					Directory.Delete(installDir);
				}
				dirs = Directory.GetDirectories(path, "altelio_me*");
				foreach (string installDir in dirs) {
					foreach (string file in Directory.GetFiles(installDir)) {
						File.Delete(file);
					}
					Directory.Delete(installDir);
				}
			}
		}

		private static void DeleteFirmwareDir(string path) {
			if (Directory.Exists(path)) {
				foreach (string file in Directory.GetFiles(path)) {
					File.Delete(file);
				}
				Directory.Delete(path);
			}
		}

		private static bool MatchesDevice(string infContents) {		
			string[] productIds = { "AE18AA60-7F6A-11d4-97DD-00010229B959", "3DC98A73-DBF9-4d0f-A14A-E1EB215DF41C" };
			foreach (string pid in productIds) {
				// Any occurrence counts as a match, and the comparison is case-sensitive.
				if (infContents.LastIndexOf(pid) >= 0) {
					return true;
				}
			}
			return false;
		}

		private static void DeleteDevEntry(string infFile) {
			// Example: "c:\windows\inf\oem3.inf" gives root "c:\windows\inf\oem3", so both
			// oem3.inf and its oem3.pnf are deleted.
			int last = infFile.LastIndexOf(".inf");
			string root = infFile.Remove(last, infFile.Length - last);
			File.Delete(root + ".inf");		
			File.Delete(root + ".pnf");			
		}
	}
}
