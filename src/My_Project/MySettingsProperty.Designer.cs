using System.Diagnostics;
using System.ComponentModel.Design;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace SeedTCPlibv9.My {
	[StandardModule()]
	[DebuggerNonUserCode()]
	[HideModuleName()]
	sealed internal class MySettingsProperty {
		[HelpKeyword("My.Settings")]
		internal static MySettings Settings {
			get { return MySettings.Default; }
		}
	}
}
