/*
 * Driver-level platform for the electrical panel. It builds the configuration steps, hooks up the
 * panel client's callbacks, and on apply turns the entered address, port and passphrase into a
 * link. Credentials are saved as a string together with the address they were obtained at. A
 * cached token is checked again when the address changes, and registration runs only when no
 * usable token exists. Registration failures that look like an unreachable panel are retried in
 * the background, and an attempt counter makes stale retries give up. Each device the client
 * reports is then wrapped as a switch, sensor or binary sensor, and the link begin/end callbacks
 * decide when onEnd fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Devices;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Span.Platform
{
	/// <summary>
	/// A device which adds entities (devices) to the driver.
	/// </summary>
	public class Platform : SOLNOTEC.SDK.Platform.CPLLCSDKPlatform {
		/// <summary>
		/// Dispose sets this first, and background link and retry work checks it so that late work
		/// stops early.
		/// </summary>
		private volatile bool _willDispose;
		private readonly SOLNOTECSpan _span = new SOLNOTECSpan();
		/// <summary>
		/// This is true between the client's onBegin and onEnd callbacks. While it is false, each
		/// newly added device calls onEnd by itself.
		/// </summary>
		private volatile bool _inBatch;
		/// <summary>
		/// Each apply that attempts a link increments this. A retry keeps the number it started
		/// with and stops once the current value differs.
		/// </summary>
		private volatile int _attempt;

		/// <summary>The panel link's passphrase item.</summary>
		public const string regURL = "span-link";
		/// <summary>Saved: the panel's credentials.</summary>
		public const string savedToken = "span-token";
		/// <summary>Saved: the address the credentials were obtained at.</summary>
		public const string savedAddress = "span-address";
		/// <summary>The address and port items that CPLLCIO.establishIP creates.</summary>
		public const string ipAddress = CPLLCIO.cErrAddress;
		public const string port = "ip-port";
		/// <summary>Steps of other panel drivers that this one does not define.</summary>
		public const string advanced = "advanced-configuration";
		public const string count = "count-configuration";

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="args"></param>
		/// <param name="resources"></param>
		public Platform(Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs args, Crestron.DeviceDrivers.SDK.DriverImplementationResources resources) : base(args, resources, Platform.vendor, "Legrand", "Span") {
			try {
				this.addConfigurationItems();            //Add items specific to this driver
				this.addSpanHandlers();                  //Hook the panel's callbacks into this driver
			} catch(Exception ex) {
				this.onException("Platform()", ex);
			}
		}

		/// <summary>
		/// Shared vendor record. Its URL is passed to addLM while the configuration is built.
		/// </summary>
		private static BaseClass.SOLNOTECBaseDevice vendor = new SOLNOTECBaseDevice { Name = "Span+PLUS", URL = "https://siliconlabsadmin.s3.us-east-2.amazonaws.com/31400/9a2b7283e88f95857a7ed3f27a3caddc.pdf" };
		/// <summary>
		/// The flag is raised before the client is disposed, so any background link or retry that
		/// checks it afterwards returns without using the client.
		/// </summary>
		public override void Dispose() {
			this.onConsole?.Invoke("Platform::Dispose() entered");
			this._willDispose = true;
			this._span.Dispose();
			base.Dispose();
		}

		protected override void handleDebug() {
			this.onConsole?.Invoke("Platform::handleDebug() entered");
			base.handleDebug();
			// The client's console is set again after the base call, so it uses the console as it
			// stands once debugging has been handled.
			this._span.setConsole(this.onConsole);
		}
		

		/// <summary>
		/// Add the configuration items specific to this driver.
		/// </summary>
		private void addConfigurationItems() {
			this.onConsole?.Invoke("Platform::addConfigurationItems() entered");
			// The IO object has to exist before every step below, because later steps and
			// ApplyConfigurationItems read and store all values through it.
			this.SetSerialIO(new CPLLCIO(this.GetAttributes(), this.GetDataDrivenArgs()));

			if (this.IsDebugging()) {
				this.GetSerialIO().onConsole = this.toConsole;
			}

			this.GetSerialIO().onException = this.onException;

			// These are the starting values: an empty address and port 80. ApplyConfigurationItems
			// also falls back to 80 when the stored port is zero or negative.
			this.GetSerialIO().establishIP(string.Empty, SOLNOTECSpan.cHttpPort);

			this.GetSerialIO().addString(Platform.regURL, "https://openhome.io/product-approval?source=driver", "Span Panel Link", string.Empty, false, false);
			this.GetSerialIO().errorsOn("Panel Link", Platform.regURL);

			this.GetSerialIO().addStep("Add Span Panel");

			this.GetSerialIO().addLM(Platform.vendor.URL);

			this.GetSerialIO().addNativeSensors();

			this.GetSerialIO().addAsLights();

			// Two persisted strings: the serialised credentials under savedToken, and the address
			// they were obtained at under savedAddress. Both start empty.
			this.GetSerialIO().addSaved<string>(Platform.savedToken, string.Empty);
			this.GetSerialIO().addSaved<string>(Platform.savedAddress, string.Empty);
			CPLLCIO.fillIn(this.GetSerialIO().Args.Definition.Items);
			// The controller sends every apply back to this class's ApplyConfigurationItems. The
			// same instance is handed to the IO object so both refer to one controller.
			this.ConfigurationController = new DelegateDataDrivenConfigurationController(this.GetSerialIO().Args
					, new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(this.ApplyConfigurationItems)
					, null,
					null);
			this.GetSerialIO().ConfigurationController = this.ConfigurationController;
		}


		/// <summary>
		/// Hook the Span Panel's callbacks into this driver.
		/// </summary>
		private void addSpanHandlers() {
			this.onConsole?.Invoke("Platform::addSpanHandlers() entered");
			// Every callback is assigned in the constructor, before any link can start.
			this._span.onException = this.onException;
			this._span.onError = this.onError;
			this._span.onInvalidIP = this.invalidIP;
			this._span.onInvalidLogin = this.invalidLogin;
			this._span.onCredentials = this.storeCredentials;
			this._span.onAdd = this.establishNewDevice;
			this._span.onUpdate = this.onUpdate;
			this._span.onBegin = this.linkBegin;
			this._span.onEnd = this.linkEnd;
			this._span.setConsole(this.onConsole);
		}

		/// <summary>
		/// Parse configuration items to create devices.
		/// </summary>
		/// <param name="action"></param>
		/// <param name="stepId"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
			this.onConsole?.Invoke("Platform(" + SOLNOTEC.SDK.Platform.Driver.vendor + ")::ApplyConfigurationItems(" + action + ", " + stepId + ") entered");
			try {
				// The advanced step returns no errors and skips both the base handler and any link
				// attempt.
				if (stepId == Platform.advanced) {
					return null;
				}
				base.ApplyConfigurationItems(action, stepId, values);
				if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply || action == DataDrivenConfigurationController.ApplyConfigurationAction.NextStep) {
					// A link is attempted on a final Apply, or on Next from the panel step or the
					// count step, and only when the base pass left no errors.
					if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply || stepId == "Add Span Panel" || stepId == Platform.count) && this.GetErrors().Count == 0) {
						var ipTarget = (this.GetSerialIO().getString(Platform.ipAddress) ?? string.Empty).Trim();
						int httpPort = (int)this.GetSerialIO().getLong(Platform.port);
						var passphrase = (this.GetSerialIO().getString(Platform.regURL) ?? string.Empty).Trim();
						// A stored port of 0 or less becomes 80, so a blank port and an explicit
						// 80 produce the same key.
						if (httpPort <= 0) {
							httpPort = SOLNOTECSpan.cHttpPort;
						}
						// The key has the shape address:port:passphrase, so changing any of the
						// three makes it differ from linkedKey and forces a new link.
						var key = string.Format("{0}:{1}:{2}", ipTarget, httpPort, passphrase);
						// This claims a new attempt number, and any retry still holding an older
						// number will stop.
						int attempt = ++this._attempt;
						SOLNOTEC.Devices.SpanCredentials cachedToken = SOLNOTEC.Devices.SpanCredentials.parse(this.GetSerialIO().getSaved<string>(Platform.savedToken, string.Empty), null);
						// The cached token is checked again only when the entered address differs
						// from the one stored with it. updateTokenCache returns null if the serial
						// does not match.
						if (cachedToken != null && ipTarget != string.Empty && this.GetSerialIO().getSaved<string>(Platform.savedAddress, string.Empty) != ipTarget) {
							cachedToken = this.updateTokenCache(ipTarget, httpPort, cachedToken);
						}
						this.linkDone();
						// A relink happens when the settings changed or no token is left. With the
						// same key and a cached token, nothing further is done.
						if (key != this.linkedKey || cachedToken == null) {
							if (ipTarget == string.Empty) {
								this.invalidIPAddress();
								return this.handleApplyConfigurationItemsReturn();
							} else if (cachedToken == null && !this.registerAgain(ipTarget, httpPort, passphrase, key, attempt)) {
								return this.handleApplyConfigurationItemsReturn();
							}
							// This is reached with a token that was either cached or just stored.
							// linkTask reads it back from the saved string instead of receiving it
							// as an argument.
							this.linkInBackground(key, () => this.linkTask(ipTarget, httpPort, passphrase));
						}
					}
				}
			} catch (Exception ex) {
				this.onException("Platform(Legrand)::ApplyConfigurationItems() exception ", ex);
			}
			return this.handleApplyConfigurationItemsReturn();
		}


		/// <summary>
		/// Tries registration once on the apply path. Success stores the token and address and
		/// returns true. A rejected passphrase flags the link field and returns false. Any other
		/// failure flags the address field, queues registerLater and returns false.
		/// </summary>
		private bool registerAgain(string address, int httpPort, string passphrase, string key, int attempt) {
			this.onConsole?.Invoke("Platform(" + SOLNOTEC.SDK.Platform.Driver.vendor + ")::registerAgain(" + address + ", " + httpPort + ") entered");
			this._span.HttpPort = httpPort;
			bool invalidPassphrase;
			SOLNOTEC.Devices.SpanCredentials newToken = this._span.register(address, passphrase, out invalidPassphrase);
			if (newToken != null) {
				this.updateTokenAndAddress(address, newToken);
				return true;
			} else if (invalidPassphrase) {
				this.invalidOption(Platform.regURL, "Please check the Span Panel Link for a valid passphrase.");
				return false;
			} else {
				this.noAnswer(Platform.ipAddress, "The Span Panel may be offline or may not be connected to the network.");
				this.linkAgain(() => this.registerLater(address, httpPort, passphrase, key, attempt));
				return false;
			}
		}

		/// <summary>
		/// Background retry. It checks disposal and the attempt number both before and after the
		/// blocking register call, because a newer apply or Dispose may happen while it waits.
		/// </summary>
		private void registerLater(string address, int httpPort, string passphrase, string key, int attempt) {
			this.onConsole?.Invoke("Platform(" + SOLNOTEC.SDK.Platform.Driver.vendor + ")::registerLater(" + address + ", " + httpPort + ") entered");
			if (this._willDispose || attempt != this._attempt) {
				return;
			}
			this._span.HttpPort = httpPort;
			bool invalidPassphrase;
			SOLNOTEC.Devices.SpanCredentials newToken = this._span.register(address, passphrase, out invalidPassphrase);
			if (this._willDispose || attempt != this._attempt) {
				return;
			}
			// Each failure reports its reason and queues the same retry again. Retries go on until
			// one succeeds, a newer attempt starts, or disposal begins.
			if (newToken == null) {
				if (invalidPassphrase) {
					this.onError("The Span Panel at " + address + " did not accept the current passphrase.");
				} else {
					this.onError("The Span Panel at " + address + " did not answer; it may be offline or may not be connected to the network.");
				}
				this.linkAgain(() => this.registerLater(address, httpPort, passphrase, key, attempt));
				return;
			}
			// On success it stores the credentials and starts the link the same way the apply path
			// does.
			this.updateTokenAndAddress(address, newToken);
			this.linkInBackground(key, () => this.linkTask(address, httpPort, passphrase));
		}

		/// <summary>
		/// Check to see if new address's Span Panel has a different serial number from the previous one.
		/// </summary>
		/// <param name="ipTarget">New address for this driver.</param>
		/// <param name="httpPort"></param>
		/// <param name="cachedToken">The credentials cached after the last successful link.</param>
		/// <returns>The newly cached credentials for this device.</returns>
		private SOLNOTEC.Devices.SpanCredentials updateTokenCache(string ipTarget, int httpPort, SOLNOTEC.Devices.SpanCredentials cachedToken) {
			this.onConsole?.Invoke("Platform(" + SOLNOTEC.SDK.Platform.Driver.vendor + ")::updateTokenCache(" + ipTarget + ", " + httpPort + ") entered");
			this._span.HttpPort = httpPort;
			string checkedSerial = this._span.checkAddress(ipTarget);         //Does the new address have a different serial than what's cached?
			if(checkedSerial != null && checkedSerial != cachedToken.Serial) {	//Conflict
				this.GetSerialIO().storeSaved<string>(Platform.savedToken, string.Empty);
				return null;
			}
			if (checkedSerial != null) { // No conflict
				this.GetSerialIO().storeSaved<string>(Platform.savedAddress, ipTarget);
			}
			return cachedToken;
		}

		/// <summary>
		/// Stores address and token together, so a later apply compares against the address the
		/// token was obtained at.
		/// </summary>
		private void updateTokenAndAddress(string address, SOLNOTEC.Devices.SpanCredentials newToken) {
			this.onConsole?.Invoke("Platform::updateTokenAndAddress() entered: " + address);
			this.GetSerialIO().storeSaved<string>(Platform.savedAddress, address);
			this.GetSerialIO().storeSaved<string>(Platform.savedToken, newToken.ToString());
		}

		/// <summary>
		/// Clearing the saved token means the next apply finds no cached token and registers again.
		/// </summary>
		private void invalidLogin() {
			this.onConsole?.Invoke("Platform::invalidLogin() entered");
			this.GetSerialIO().storeSaved<string>(Platform.savedToken, string.Empty);
			if (this._span.Passphrase == string.Empty) {
				this.onError("The Span Panel at " + this._span.Address + " needs a passphrase, but none has been entered yet.");
			} else {
				this.onError("The Span Panel at " + this._span.Address + " has a different passphrase (or the panel was reset).  Please provide the correct passphrase.");
			}
		}

		/// <summary>
		/// Task to run in the background to make the initial connection to the Span Panel and find all circuits and sensors.
		/// </summary>
		/// <param name="ipTarget"></param>
		private void linkTask(string ipTarget, int httpPort, string passphrase) {
			this.onConsole?.Invoke("Platform(" + SOLNOTEC.SDK.Platform.Driver.vendor + ")::linkTask(" + ipTarget + ", " + httpPort + ") entered");
			if (this._willDispose) {
				return;
			}
			try {
				this._span.HttpPort = httpPort;
				// The token is read again from the saved string here, so credentials stored just
				// before by registration or updateTokenCache are the ones Link uses.
				this._span.Link(ipTarget, SOLNOTEC.Devices.SpanCredentials.parse(this.GetSerialIO().getSaved<string>(Platform.savedToken, string.Empty), null), passphrase);
				// If Dispose began while Link was running, the client is disposed again after Link
				// returns.
				if (this._willDispose) {
					this._span.Dispose();
				}
			} catch (Exception ex) {
				this.onException("Platform::linkTask() exception", ex);
			}
		}


		/// <summary>
		/// Assuming the given device is to be wrapped by a sister class, hook it into the automation where it belongs.
		/// </summary>
		/// <param name="device"></param>
		private void establishNewDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice device) {
			this.onConsole?.Invoke("Platform::establishNewDevice() entered: " + device.ID + ", " + device.Name);
			try {
				if (this._willDispose) {
					return;
				}
				// A device the filter recognises is only updated; no new wrapper is built for it.
				if (this.filterPairedDevice(device)) {
					this.onUpdate(device);
					return;
				}
				IPlatformExtension extension = this.createPairedDevice(device);
				// Devices that are not a circuit, sensor or binary sensor get no wrapper and are
				// skipped.
				if (extension == null) {
					return;
				}
				this.establishPairedDevice(extension, device, extension.UxCategory);
				// Outside a begin/end pair, each added device calls onEnd right away. During a
				// link, onEnd waits for the client's end callback.
				if (!this._inBatch) {
					this.onEnd();
				}
			} catch (Exception ex) {
				this.onException("Platform::establishNewDevice() exception ", ex);
			}
		}

		private IPlatformExtension createPairedDevice(SOLNOTECBaseDevice device) {
			this.onConsole?.Invoke("Platform::createPairedDevice() " + device.ID);
			if(device is SpanCircuit circuit) {
				return new CPLLCSDKPairedSwitch(this, circuit, this.IsDebugging());
			} else if(device is SpanSensor sensor) {
				return new CPLLCSDKPairedSensor(this, sensor, this.IsDebugging());
			} else if(device is SpanBinarySensor bsensor) {
				// A binary sensor of the cKindDoor kind gets the default wrapper. Every other
				// kind is shown as occupancy with percent1 units.
				if (bsensor.Kind == SOLNOTECSpan.cKindDoor) {
					return new CPLLCSDKPairedBinarySensor(this, bsensor, this.IsDebugging());
				}
				return new CPLLCSDKPairedBinarySensor(this, bsensor, this.IsDebugging(), SOLNOTECSensorKind.occupancy, SensorUnits.percent1);
			}
			return null;
		}

		private void invalidIP() {
			this.onError("The Span Panel at " + this._span.Address + " did not answer; it may be offline or may not be connected to the network.");
		}

		/// <summary>
		/// Credentials pushed by the client are stored against the client's current address.
		/// </summary>
		private void storeCredentials(SOLNOTEC.Devices.SpanCredentials credentials) {
			this.updateTokenAndAddress(this._span.Address, credentials);
		}

		private void linkBegin() {
			this._inBatch = true;
		}

		private void linkEnd() {
			this._inBatch = false;
			this.onEnd();
		}
	}
}
