// Plays the library's caller and, through the Windows stand-in, its user:
// dotnet run --project example -- 6 Speakers in:Microphone
using MixerControl;
using System;
using System.Runtime.InteropServices;

unsafe class Program : IAudioDeviceEventInterface {
	[DllImport("winmm.dll", CharSet = CharSet.Unicode)]
	static extern void StubPlugDevice(string name, bool capture);

	[DllImport("winmm.dll", CharSet = CharSet.Unicode)]
	static extern void StubSetDeviceState(string name, uint state);

	// Methods
	public void OnAudioDeviceEvent(char* pwstrDeviceId, AudioEventType eventType)
	{
		Console.WriteLine("Event " + eventType + ": " + new string(pwstrDeviceId));
	}

	static void Main(string[] args)
	{
		// Each name after the version may carry an "in:" prefix, which is stripped here.
		string[] names = args[1..];
		for (int i = 0; i < names.Length; i++)
		{
			if (names[i].StartsWith("in:"))
				names[i] = names[i].Substring(3);
			// The argument differs from the stored name only when the prefix was stripped. For
			// example, "in:Microphone" is plugged as "Microphone" with capture true.
			StubPlugDevice(names[i], args[i + 1] != names[i]);
		}
		// args[0] is the Windows major version. As the tests show, 6 yields VolumeMixerWin7 and 5
		// yields VolumeMixerXP.
		IVolumeMixer mixer = IVolumeMixer.CreateVolumeMixer(int.Parse(args[0]), new Program());
		bool support;
		mixer.SupportsCrosspointRouting(&support);
		Console.WriteLine(mixer.GetType().Name + ", crosspoint routing: " + support);
		if (mixer is VolumeMixerXP)
			((VolumeMixerXP)mixer).Reset();
		else if (names.Length > 0)
			StubSetDeviceState(names[0], 8);
	}
}
