/*
 * Small enums naming the choices each in-game setting can take.
 */
namespace BrabeVio.Models.InGame;

/// <summary>
/// Speaker layouts, from automatic through 7.1 surround.
/// </summary>
public enum SoundOutput { Auto, Mono, Stereo, Surround51, Surround71 }
public enum AaMode { Off, Fxaa, Smaa }
public enum AspectChoice { Auto, FourByThree, SixteenByNine }

/// <summary>How the game window presents.</summary>
public enum InGameDisplayMode { Windowed = 0, Borderless = 2 }

public enum ScreenshotFormat { Png, WebP }
