/*
 * Reads launcher settings from an INI file beside the executable and falls back to a built-in
 * default for each key that is missing. The constructor stores the folder, builds the INI path and
 * loads the values at once, so the fields are ready as soon as construction returns.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace com.jalvetix.LauncherExecuter
{
	class Config
	{
		// INI
		private const String INI_FILE = "launcher.ini";
		private const String SECTION = "JALVETIX";

		// Error
		public const String ERROR1="[Error 0001]\n\nS4 game Launcher has experienced a technical problem.\nPlease contact the S4 support team with the Error code for assistance.\n\nThank you.";
		public const String ERROR2="[Error 0002]\n\nS4 game Launcher has experienced a technical problem.\nPlease contact the S4 support team with the Error code for assistance.\n\nThank you.";
		public const String ERROR3="[Error 0003]\n\nS4 game Launcher has experienced a technical problem.\nPlease contact the S4 support team with the Error code for assistance.\n\nThank you.";
		public const String ERROR4="[Error 0004]\n\nS4 game Launcher has experienced a technical problem.\nPlease contact the S4 support team with the Error code for assistance.\n\nThank you.";

		// Value
		public String IniUrl;
		public String ExecPath;
		public String IniFileName;
		public String ErrorMessage3;
		public String ErrorMessage4;
		
		// Constructor
		public Config(String ExecPath)
		{
			this.ExecPath = ExecPath;
			this.IniFileName = ExecPath + "\\" + INI_FILE;
			this.init();
		}

		// Method
		private void init()
		{
			StringBuilder tmp = new StringBuilder(1000);

			// GetPrivateProfileString copies the key's value into tmp, or the default when the key
			// or file is missing, cut to at most 1000 characters. tmp is reused, so each value is
			// read out before the next call overwrites it.
			GetPrivateProfileString(SECTION, "ini_url", "https://download.example/xlauncher/real/launcher2.ini", tmp, 1000, this.IniFileName);
			this.IniUrl = tmp.ToString();

			// An err_msg3 or err_msg4 entry in the local INI replaces the built-in ERROR3 or
			// ERROR4 text that MainForm shows.
			GetPrivateProfileString(SECTION, "err_msg3", ERROR3, tmp, 1000, this.IniFileName);
			this.ErrorMessage3 = tmp.ToString();

			GetPrivateProfileString(SECTION, "err_msg4", ERROR4, tmp, 1000, this.IniFileName);
			this.ErrorMessage4 = tmp.ToString();

		}

		// INI
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString (string section, string key, string def, StringBuilder retVal, int size, string filePath );
	}
}
