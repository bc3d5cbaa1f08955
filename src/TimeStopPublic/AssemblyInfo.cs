using MelonLoader;

[assembly: MelonInfo(typeof(TimeStopPublic.TimeStopPublicMod), "Spin", "1.6.6", "Meldevel")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
