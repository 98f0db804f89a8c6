using MixerControl;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

// The stand-in's device table is one per process: each test plugs in devices of its own names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class MixerTests : IAudioDeviceEventInterface {
	[DllImport("winmm.dll", CharSet = CharSet.Unicode)]
	static extern void StubPlugDevice(string name, bool capture);

	[DllImport("winmm.dll", CharSet = CharSet.Unicode)]
	static extern void StubSetDeviceState(string name, uint state);

	/// <summary>
	/// Every delivered event is appended as "type id". xUnit builds a new instance for each test,
	/// so the list starts empty in each one.
	/// </summary>
	private List<string> m_events = new List<string>();

	void IAudioDeviceEventInterface.OnAudioDeviceEvent(char* pwstrDeviceId, AudioEventType eventType)
	{
		m_events.Add(eventType + " " + new string(pwstrDeviceId));
	}

	[Fact]
	public void FactoryPicksMixerByWindowsVersionWithItsCrosspointAnswer()
	{
		// The same flag is reused for both mixers, so the XP call must overwrite the earlier true
		// with false.
		bool support = false;
		IVolumeMixer win7 = IVolumeMixer.CreateVolumeMixer(6, this);
		Assert.IsType<VolumeMixerWin7>(win7);
		Assert.True(win7.SupportsCrosspointRouting(&support));
		Assert.True(support);
		IVolumeMixer xp = IVolumeMixer.CreateVolumeMixer(5, this);
		Assert.IsType<VolumeMixerXP>(xp);
		Assert.True(xp.SupportsCrosspointRouting(&support));
		Assert.False(support);
	}

	[Theory]
	[InlineData("HDMI 1")]
	[InlineData(null)]
	public void ConverterRoundTripsDevice(string hardwareId)
	{
		AudioDevice device = new AudioDevice { DeviceName = "Speakers", Type = DeviceType.Capture, FullName = "Speakers (USB)",
			IsDefault = true, LineName = "Master", HardwareId = hardwareId };
		_AudioDevice* native = AudioDeviceConverter.ToNative(device);
		AudioDevice back = AudioDeviceConverter.ToManaged(native);
		// Destroy is called while the native block is still allocated, because it is handed the
		// pointer. FreeHGlobal then releases the block that ToNative returned.
		_AudioDevice.Destroy(native);
		Marshal.FreeHGlobal((IntPtr)native);
		Assert.Equal(device, back);
	}

	[Fact]
	public void UnpluggedDeviceReachesWrapper()
	{
		StubPlugDevice("Event Speakers", false);
		VolumeMixerWin7 mixer = new VolumeMixerWin7(this);
		// Through the Win7 mixer, state 8 arrives as DeviceInactive, with the device name as its
		// id.
		StubSetDeviceState("Event Speakers", 8);
		Assert.Equal(new[] { "DeviceInactive Event Speakers" }, m_events);
	}

	[Fact]
	public void EventWithin3000msOfLastDeliveryIsDropped()
	{
		VolumeMixerWin7 mixer = new VolumeMixerWin7(this);
		fixed (char* id = "Window")
		{
			// A last delivery 2000 ms ago is inside the 3000 ms window, so the event is dropped. A
			// last delivery 3001 ms ago is outside it, so the event is delivered.
			mixer.m_nLastAudioDeviceEvent = (int)NativeMethods.GetTickCount() - 2000;
			mixer.OnAudioDeviceEvent(id, _AudioEventType.DeviceActive);
			Assert.Empty(m_events);
			mixer.m_nLastAudioDeviceEvent = (int)NativeMethods.GetTickCount() - 3001;
			mixer.OnAudioDeviceEvent(id, _AudioEventType.DeviceActive);
			Assert.Equal(new[] { "DeviceActive Window" }, m_events);
		}
	}

	[Fact]
	public void NotificationClientMapsStatesToEvents()
	{
		VolumeMixerWin7 mixer = new VolumeMixerWin7(this);
		CMMNotificationClient client = new CMMNotificationClient(mixer);
		fixed (char* id = "Client")
		{
			foreach (uint state in new uint[] { 1, 2, 4, 8, 3, 16 })
			{
				// Clearing the last-delivery time before each call keeps the throttle from
				// dropping calls that follow one another.
				mixer.m_nLastAudioDeviceEvent = 0;
				Assert.Equal(0, client.OnDeviceStateChanged(id, state));
			}
			mixer.m_nLastAudioDeviceEvent = 0;
			client.OnDefaultDeviceChanged(EDataFlow.eRender, ERole.eConsole, id);
		}
		// States map as follows: 1 becomes DeviceActive, and 2, 4 and 8 become DeviceInactive.
		// States 3 and 16 raise nothing, yet every call still returns 0.
		Assert.Equal(new[] { "DeviceActive Client", "DeviceInactive Client", "DeviceInactive Client",
			"DeviceInactive Client", "DefaultDeviceChanged Client" }, m_events);
	}

	[Fact]
	public void Win7ResetMapsActiveEndpoints()
	{
		StubPlugDevice("Map Speakers", false);
		StubPlugDevice("Map Microphone", true);
		VolumeMixerWin7 mixer = new VolumeMixerWin7(this);
		Dictionary<string, _DeviceType> map = (Dictionary<string, _DeviceType>)mixer.m_deviceEntries;
		Assert.Equal(_DeviceType.Playback, map["Map Speakers"]);
		Assert.Equal(_DeviceType.Capture, map["Map Microphone"]);
		// Moving the microphone to state 2 makes it inactive, so the rebuilt map drops it.
		StubSetDeviceState("Map Microphone", 2);
		mixer.Reset();
		map = (Dictionary<string, _DeviceType>)mixer.m_deviceEntries;
		Assert.True(map.ContainsKey("Map Speakers"));
		Assert.False(map.ContainsKey("Map Microphone"));
	}

	[Fact]
	public void XPResetMapsMixersAndCaptureDevices()
	{
		StubPlugDevice("XP Speakers", false);
		StubPlugDevice("XP Microphone", true);
		VolumeMixerXP mixer = new VolumeMixerXP();
		mixer.Reset();
		// XP Reset gives every device, capture included, a MixerXP entry with an open handle. Only
		// capture devices enter m_micEntries.
		Dictionary<string, MixerXP> lines = (Dictionary<string, MixerXP>)mixer.m_playbackEntries;
		Dictionary<string, uint> mics = (Dictionary<string, uint>)mixer.m_micEntries;
		foreach (string name in new[] { "XP Speakers", "XP Microphone" })
		{
			Assert.Equal(name, lines[name].caps.szPname);
			Assert.NotEqual(IntPtr.Zero, lines[name].m_hMixer);
		}
		Assert.True(mics.ContainsKey("XP Microphone"));
		Assert.False(mics.ContainsKey("XP Speakers"));
		// On a fresh MixerXP, Open(1000) returns false. Close sets the handle back to zero.
		Assert.False(new MixerXP().Open(1000));
		lines["XP Speakers"].Close();
		Assert.Equal(IntPtr.Zero, lines["XP Speakers"].m_hMixer);
	}
}
