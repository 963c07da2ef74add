/*
 * Carries the outcome of installing a package, whether it was installed and the installer's exit
 * code, as event data.
 */
using System;
 
namespace Torritix.Evrovex.ClientFulfillmentService
{
	public class OnInstallEventArgs : System.EventArgs
	{
		private Package _package;
		private bool _installed;
		private int _exitCode;
		public Package Package
		{
			get
			{
				return _package;
			}
			set
			{
				_package = value;
			}
		}
		public bool Installed
		{
			get
			{
				return _installed;
			}
			set
			{
				_installed = value;
			}
		}
		public int ExitCode
		{
			get
			{
				return _exitCode;
			}
			set
			{
				_exitCode = value;
			}
		}
		public OnInstallEventArgs(Package package, bool isInstalled, int exitCode)
		{
			Package = package;
			Installed = isInstalled;
			ExitCode = exitCode;
		}
 
		/// <summary>
		/// This overload leaves ExitCode at its default of 0.
		/// </summary>
		public OnInstallEventArgs(Package package, bool isInstalled)
		{
			Package = package;
			Installed = isInstalled;    
		}
 
	}
}
