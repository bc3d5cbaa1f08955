namespace TimeStopPublic;

/// <summary>
/// What a TimeStopPublicData message asks for. It travels as one byte.
/// </summary>
public enum TimeStopPublicAction : byte
{
    StartArea,
    StartTarget,
    End,
    Dodge,
    CounterGhost,
    CounterVanish,
    SuperPunch,
    SuperPunchGlow,
    PrivateStopCue,
    PrivateResumeCue,
    SpinPlayerStart,
    SpinPlayerUpdate,
    SpinPlayerEnd,
    SpinGlow,
    SpinStartCue,
    SpinFlyingCue,
    SpinHomingCue,
    SpinImpactLift,
    DodgeAttackerClone,
    ChildRequest,
    ChildPrepare,
    ChildStart,
    ChildDenied
}
