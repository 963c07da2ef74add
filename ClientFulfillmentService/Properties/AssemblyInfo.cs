using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Torritix Digital Delivery Service")]
[assembly: AssemblyProduct("Torritix Digital Delivery")]
[assembly: ComVisible(false)]
// The service compares this version with the one the app config offers (self-update) and keys
// the once-per-version ping on it.
[assembly: AssemblyVersion("3.4.2014.0")]
[assembly: AssemblyFileVersion("3.4.2014.0")]
