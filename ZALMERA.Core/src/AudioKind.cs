/*
 * Enumerates sound event kinds: play, stop, ambient start, update and stop, and modify.
 */
namespace ZALMERA.UEScript;

public enum AudioKind { Play, Stop, AmbientStart, AmbientUpdate, AmbientStop, Modify }
