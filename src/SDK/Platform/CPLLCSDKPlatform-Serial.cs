/*
 * Builds the data-driven configuration controller and runs the optional serial transport.
 * establishSerial must run before establishController for serial support, because
 * establishController passes the transport's set and unset delegates only when a transport already
 * exists. It then shares the controller with the IO object. setSerialChannel must succeed once
 * before sendSerial will send anything, and incoming data arrives at the virtual serialReceived.
 */
using System;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.Support;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;

namespace SOLNOTEC.SDK.Platform
{
	public partial class CPLLCSDKPlatform : Crestron.DeviceDrivers.SDK.EntityModel.ReflectedAttributeDriverEntity
	{
		protected void establishController()
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(establishController)} supportsTransport?={this.Transport != null}");
			if (this.Transport != null)
			{
				this.ConfigurationController = new DelegateDataDrivenConfigurationController(
					this.GetSerialIO().Args,
					this.ApplyConfigurationItems,
					this.Transport.SetTransportImplementation,
					this.Transport.UnsetTransportImplementation
				);
			}
			else
			{
				this.ConfigurationController = new DelegateDataDrivenConfigurationController(
					this.GetSerialIO().Args,
					this.ApplyConfigurationItems,
					null,
					null
				);
			}
			// The IO object keeps a reference to the same controller, so both work through one
			// instance.
			this.GetSerialIO().ConfigurationController = this.ConfigurationController;
		}
		/// <summary>
		/// True for every synchronous apply, and for asynchronous applies only on the communication
		/// settings step.
		/// </summary>
		protected bool isSerialStep(
			Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction	action
		,	string																								stepId)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(isSerialStep)} {action} {stepId}");
			return action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.Synchronous ||
				   (action == Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction.Asynchronous &&
							stepId == DriverConfigStep.CommunicationSettings);
		}
		protected bool setSerialChannel()
		{
			// The channel is trimmed, and a null value counts as empty.
			string channel = (this.GetSerialIO().getString(SDKConfigurationItems.CONFIG_SERIAL_CHANNEL) ?? string.Empty).Trim();
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(setSerialChannel)} [{channel}]=={this.serialChannel}?");
			// Returns false with no transport or a blank channel, true when the channel is
			// unchanged; SetChannelId is called only for a new value, for example "2" after "1".
			if (this.Transport == null || channel == string.Empty)
			{
				return false;
			}
			if (channel == this.serialChannel)
			{
				return true;
			}
			this.Transport.SetChannelId(channel);
			this.serialChannel = channel;
			return true;
		}

		protected bool sendSerial(string payload)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(sendSerial)} {SOLNOTECDump.Hex(string.Empty, payload)}");
			// Sending needs both a transport and a channel set by setSerialChannel; otherwise it
			// returns false without trying.
			if (this.Transport == null || this.serialChannel == string.Empty)
			{
				this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::{nameof(sendSerial)} unidentified channel/transport");
				return false;
			}
			try
			{
				this.Transport.Send(payload);
				return true;
			}
			catch (Exception ex)
			{
				// Send errors are logged and reported as false.
				this.onException("sendSerial", ex);
			}
			return false;
		}
		protected virtual void serialReceived(object sender, GenericEventArgs<string> e)
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}::serialReceived {SOLNOTECDump.Hex(string.Empty, e?.Data ?? string.Empty)}");
		}

		/// <summary>
		/// Passes the line settings to the IO object, then creates a new transport and subscribes
		/// serialReceived; Dispose unsubscribes only the transport held at that time.
		/// </summary>
		protected void establishSerial(long baud = 9600L, long databits = 8L, long stopbits = 1L, string parity = "None")
		{
			this.onConsole?.Invoke($"{nameof(CPLLCSDKPlatform)}.{nameof(establishSerial)} {baud} {databits} {stopbits} {parity}");
			this.GetSerialIO().establishSerial(baud, databits, stopbits, parity);
			this.SetTransport(new DriverEntityTransportTxChannel());
			this.Transport.DataReceived += this.serialReceived;
		}
	}
}
