/*
 * Downloads the remote settings INI, saves it as a local file beside the executable, then reads
 * the window, login and game-file settings from that copy, with built-in defaults. All of this
 * happens in the constructor, so any network, parse or path error escapes it and is left to the
 * caller to handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Net;

namespace com.jalvetix.LauncherExecuter
{
	class RemoteConfig
	{
		// INI
		private const String INI_FILE = "remote_launcher.ini";
		private const String SECTION = "JALVETIX";

		public int Height;
		public int Width;
		public String LoginUrl;
		public String LauncherFileName;
		public String Title;
		public String ExecPath;
		public String IniFileName;
		public String RemoteIniUrl;
		public String baseConfigFileName;
		public String safeConfigFileName;
		public bool MenuBar;
		
		// Constructor
		public RemoteConfig(String ExecPath, String IniUrl)
		{
			this.ExecPath = ExecPath;
			this.IniFileName = ExecPath + "\\" + INI_FILE;
			this.RemoteIniUrl = IniUrl;
			this.init();
		}

		// Method
		private void init()
		{
			// Get ini file
			Stream instream = ((HttpWebRequest)WebRequest.Create(this.RemoteIniUrl)).GetResponse().GetResponseStream();

			//ini file buffer
			StringBuilder inifile = new StringBuilder();

			// Write bytestream to ini buffer
			byte[] bytebuffer= new byte[8192];
			// A stateful decoder keeps a UTF-8 character that is split across two 8192-byte reads,
			// which decoding each chunk on its own would garble.
			Decoder decoder = Encoding.UTF8.GetDecoder();
			// Sized with GetMaxCharCount so the characters from one full chunk always fit.
			char[] charbuffer = new char[Encoding.UTF8.GetMaxCharCount(bytebuffer.Length)];
			int count=0;
			do
			{
				// Read returns 0 only at the end of the stream, which ends the loop.
				count=instream.Read(bytebuffer, 0, bytebuffer.Length);
				if(count!=0)
				{
					inifile.Append(charbuffer, 0, decoder.GetChars(bytebuffer, 0, count, charbuffer, 0));
				}
			}while(count>0);
			instream.Close();

			// Ini buffer write in local ini file.
			this.writeIni(inifile.ToString());

			// The INI API reads only files, so values come from the copy just written rather than
			// from the downloaded text.
			StringBuilder tmp = new StringBuilder(1000);

			GetPrivateProfileString(SECTION, "title", "R2online", tmp, 1000, this.IniFileName);
			this.Title = tmp.ToString();

			GetPrivateProfileString(SECTION, "menu_bar", "true", tmp, 1000, this.IniFileName);
			// Convert.ToBoolean accepts only true or false, ignoring case; any other text throws.
			this.MenuBar = Convert.ToBoolean(tmp.ToString()); 

			GetPrivateProfileString(SECTION, "height", "600", tmp, 1000, this.IniFileName);
			// A non-numeric height or width throws FormatException.
			this.Height = Convert.ToInt32(tmp.ToString());

			// INI key lookup ignores case, so this matches a width key too.
			GetPrivateProfileString(SECTION, "Width", "800", tmp, 1000, this.IniFileName);
			this.Width = Convert.ToInt32(tmp.ToString());

			GetPrivateProfileString(SECTION, "login_url", "https://login.example/idc_C_R2.html?P1=C_R2", tmp, 1000, this.IniFileName);
			this.LoginUrl = tmp.ToString();

			GetPrivateProfileString(SECTION, "launcher_file", "R2.exe", tmp, 1000, this.IniFileName);
			// Each file name becomes a path under the launcher folder, or is rejected.
			this.LauncherFileName = this.inExecPath(tmp.ToString());

			GetPrivateProfileString(SECTION, "config_file", "R2.cfg", tmp, 1000, this.IniFileName);
			this.baseConfigFileName = this.inExecPath(tmp.ToString());

			GetPrivateProfileString(SECTION, "safemode_file", "R2SafeMode.cfg", tmp, 1000, this.IniFileName);
			this.safeConfigFileName = this.inExecPath(tmp.ToString());

		}

		// Build a file path below the launcher folder
		private String inExecPath(String fileName)
		{
			String path = this.ExecPath + "\\" + fileName;
			// A separator is appended to the base so that a sibling folder sharing its prefix does
			// not pass. For example, with base C:\L the name ..\LX\a.exe resolves to C:\LX\a.exe,
			// which does not start with C:\L\, so it throws.
			String basePath = Path.GetFullPath(this.ExecPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("File path is outside of the launcher folder: " + fileName);
			}
			return path;
		}

		// write ini
		private void writeIni(String iniBuf)
		{
			// Overwrites any earlier copy, so each run uses freshly downloaded settings.
			StreamWriter wfile = new StreamWriter(this.IniFileName);
			wfile.Write(iniBuf); 
			wfile.Close();

		}

		// INI
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString (string section, string key, string def, StringBuilder retVal, int size, string filePath );
	}
}
