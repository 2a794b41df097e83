using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;

using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.Devices;

namespace SeedTCPlibv9.My {
	[EditorBrowsable(EditorBrowsableState.Never)]
	[GeneratedCode("MyTemplate", "10.0.0.0")]
	internal class MyApplication : ApplicationBase {
	}

	[GeneratedCode("MyTemplate", "10.0.0.0")]
	[EditorBrowsable(EditorBrowsableState.Never)]
	internal class MyComputer : Computer {
		[DebuggerHidden()]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public MyComputer() {
		}
	}
}
