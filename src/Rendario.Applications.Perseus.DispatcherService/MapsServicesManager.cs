/*
 * Starts a helper service process on request and returns the address it listens on once it answers
 * a ping. The interface method picks one of the two private launch methods by service kind. Each
 * builds the executable path from the running assembly's folder and a config key, fills a
 * per-launch address from a config template, appends debug switches and caller arguments, starts
 * the process hidden, then polls it with Ping. The debug flags are static, so a value set through
 * any instance applies to every later launch in the process.
 */
using System;
using System.Reflection;
using System.Configuration;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Net.Configuration;
using System.ServiceModel;
using Rendario.Applications.Perseus.DispatcherInterfaces;
using Rendario.Stitching.ServiceClient;

namespace Rendario.Applications.Perseus.DispatcherService
{
	public class MapsServicesManager : IMapsServicesManagerDebug, IMapsServicesManager
	{
		#region Fields

		/// <summary>
		/// Static and shared by all instances, read only when a launch builds its command line.
		/// </summary>
		private static bool debugRegistration;
		private static bool debugStitching;
		private static bool debugOptimization;
		private static bool debugPyramids;

		#endregion Fields

		#region IMapsServicesManager Members

		string IMapsServicesManager.CreateRendarioService(RendarioService service, string cmdArguments)
		{
			switch (service)
			{
				case RendarioService.Stitching:
					return CreateStitchingService(cmdArguments);

				case RendarioService.ImagePyramid:
					return CreateImagePyramidService(cmdArguments);
			}
			// Any service kind without a case above ends here.
			throw new Exception("Unsupported service.");
		}

		#endregion IMapsServicesManager Members

		#region IMapsServicesManagerDebug Members

		public void SetDebugRegistration(bool value)
		{
			debugRegistration = value;
		}

		public bool GetDebugRegistration()
		{
			return debugRegistration;
		}

		public void SetDebugStitching(bool value)
		{
			debugStitching = value;
		}

		public bool GetDebugStitching()
		{
			return debugStitching;
		}

		public void SetDebugOptimization(bool value)
		{
			debugOptimization = value;
		}

		public bool GetDebugOptimization()
		{
			return debugOptimization;
		}

		public void SetDebugPyramids(bool value)
		{
			debugPyramids = value;
		}

		public bool GetDebugPyramids()
		{
			return debugPyramids;
		}

		#endregion IMapsServicesManagerDebug Members

		#region Private Methods

		private string CreateStitchingService(string cmdArguments)
		{
			string host = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ConfigurationManager.AppSettings["StitchingServiceHost"]);
			// The template's {0} takes a fresh GUID, giving each launched host its own address.
			string uri = string.Format(ConfigurationManager.AppSettings["StitchingServiceAddressTemplate"], Guid.NewGuid());

			string argument = uri;
			if (debugRegistration) argument += " -debugregistration";
			if (debugStitching) argument += " -debugstitching";
			if (debugOptimization) argument += " -debugoptimization";
			if (debugPyramids) argument += " -debugpyramids";
			// Appended with no separator, so cmdArguments needs its own leading space.
			argument += cmdArguments;

			ProcessStartInfo info = new ProcessStartInfo(host, argument);
			info.CreateNoWindow = true;
			info.UseShellExecute = true;
			info.WindowStyle = ProcessWindowStyle.Hidden;
			Process.Start(info);

			// Gives the new process time to open its endpoint before the first ping.
			Thread.Sleep(3000);

			// A failed ping sleeps 2 s and retries; the tenth failure rethrows without sleeping,
			// so the worst case is about 3 + 9 × 2 = 21 s plus ping time.
			int attempts = 10;
			bool success = false;
			do
			{
				// A new proxy is built each attempt, so a failed channel is never reused.
				StitchingServiceProxy proxy = new StitchingServiceProxy(uri);
				try
				{
					proxy.Outbound.Ping();
					success = true;

					proxy.Channel.Close();
				}
				catch
				{
					proxy.Channel.Abort();

					attempts--;
					// A bare throw passes on the last ping's own exception to the caller.
					if (attempts <= 0) throw;

					Thread.Sleep(2000);
				}
			} while (!success && attempts > 0);

			return uri;
		}

		private string CreateImagePyramidService(string cmdArguments)
		{
			string host = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ConfigurationManager.AppSettings["ImagePyramidServiceHost"]);
			string uri = string.Format(ConfigurationManager.AppSettings["ImagePyramidServiceAddressTemplate"], Guid.NewGuid());

			string argument = uri;
			// Only the pyramid switch applies to this host.
			if (debugPyramids) argument += " -debugpyramids";
			argument += cmdArguments;

			ProcessStartInfo info = new ProcessStartInfo(host, argument);
			info.CreateNoWindow = true;
			info.UseShellExecute = true;
			info.WindowStyle = ProcessWindowStyle.Hidden;
			Process.Start(info);

			Thread.Sleep(3000);

			// Same ping-and-retry as the stitching launch, with the same timing.
			int attempts = 10;
			bool success = false;
			do
			{
				ImagePyramidServiceClient.ImagePyramidServiceProxy proxy = new ImagePyramidServiceClient.ImagePyramidServiceProxy(uri);
				try
				{
					proxy.Outbound.Ping();
					success = true;

					proxy.Channel.Close();
				}
				catch
				{
					proxy.Channel.Abort();

					attempts--;
					if (attempts <= 0) throw;

					Thread.Sleep(2000);
				}
			} while (!success && attempts > 0);

			return uri;
		}

		#endregion Private Methods
	}
}
