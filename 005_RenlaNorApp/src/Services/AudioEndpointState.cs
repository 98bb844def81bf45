/*
 * Immutable value pairing a volume percentage and mute flag; either may be null.
 */
namespace RenlaNor.App.Services;

public readonly record struct AudioEndpointState(int? VolumePercent, bool? Muted);
