namespace HPEngine.Travel;

/// <summary>What the screen shows around a level change.</summary>
public enum TravelView { World, GateBlack, LoadingScreen, HeldFrame, TeleportFreeze, NativeCarry }
