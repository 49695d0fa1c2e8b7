using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Fendelix Messenger")]
[assembly: AssemblyProduct("Fendelix Messenger")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("5.3.1.0")]
[assembly: AssemblyFileVersion("5.3.1.0")]
[assembly: NeutralResourcesLanguage("en-US")]
