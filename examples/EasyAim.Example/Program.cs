// Runs the controller emulator for a few seconds with the Warzone preset and one macro:
// holding LB + RB taps A three times. See the README for the XINPUT_STUB_PAD pad.
using EasyAim.ControllerEmulator;

using var engine = new VirtualControllerEngine();
engine.OnLog += Console.WriteLine;
engine.Profiles.OnLog += Console.WriteLine;
engine.OnError += ex => Console.WriteLine($"[error] {ex.Message}");

var profile = GameProfile.CreateWarzonePreset();
engine.Profiles.SaveProfile(profile);
engine.Profiles.ActivateProfile(profile);

var tripleTap = MacroBuilder.Create("Triple tap")
    .PressFor(ControllerButton.A, 50).Wait(50)
    .PressFor(ControllerButton.A, 50).Wait(50)
    .PressFor(ControllerButton.A, 50)
    .Build();
engine.Macros.Bind(new ButtonCombo(ControllerButton.LB, ControllerButton.RB), tripleTap);

if (!engine.Initialize(hidePhysical: true)) return 1;
engine.Start();
Thread.Sleep(TimeSpan.FromSeconds(3));
engine.Stop();

Console.WriteLine($"TotalFrames={engine.TotalFrames} DroppedFrames={engine.DroppedFrames} AverageLatencyUs={engine.AverageLatencyUs:F1}");
return 0;
