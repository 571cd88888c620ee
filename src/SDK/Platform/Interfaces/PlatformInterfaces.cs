/*
 * What a platform and the devices it pairs see of each other: the platform raises licence, debug
 * and disconnect changes through the send delegates, and every paired device is linked, updated,
 * told those changes and disposed through IPlatformExtension, and hands the host its
 * configuration controller through IPlatformDevice.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
	public delegate void sendBool(bool state);
	public delegate void sendNothing();
	public delegate void sendString(string text);
	public delegate void sendException(string area, Exception ex);

	/// <summary>A driver entity that pairs devices of a bridged system.</summary>
	public interface IPlatform
	{
	}

	/// <summary>A driver entity whose configuration the host walks through.</summary>
	public interface ICPLLCConfigurable
	{
		DataDrivenConfigurationController ConfigurationController { get; }
	}

	public interface IPlatformDevice
	{
		DataDrivenConfigurationController ConfigurationController { get; }
	}

	public interface IPlatformExtension : IDisposable
	{
		DeviceUxCategory UxCategory { get; }
		bool isLicensed { set; }
		bool isTesting { set; }

		void Link();
		void Update();
		void onLicenseStateChanged(bool state);
		void onDebuggingStateChange(bool state);
		void onPlatformDisconnect();

		event sendString onExtensionConsole;
		event sendException onExtensionException;
	}
}
