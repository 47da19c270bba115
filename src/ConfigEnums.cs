namespace SulfurVR
{
    // The settings' choices, as VRConfig binds them (VRMenu steps through them in this order).
    public enum StartMode { Auto, Always, Never }
    public enum ComfortPreset { Comfort, Standard, Veteran, Custom }
    public enum TurnMode { Snap, Smooth }
    public enum VignetteLevel { Off, Light, Medium, Strong }
    public enum MoveDirection { Head, Controller }
    public enum EffectsLevel { Off, Reduced, Full }
    public enum HapticsLevel { Off, Low, Full }
    public enum WeaponHand { Right, Left }
    public enum HudMode { Wrist, Panel }
    public enum AimHelper { Off, Dot, Laser }
}

namespace SulfurVR.VR
{
    public enum SpectatorFormat { Landscape, Portrait, PortraitTurned }
}
