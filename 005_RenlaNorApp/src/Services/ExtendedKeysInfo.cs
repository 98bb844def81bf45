/*
 * Immutable record of extended key storage: support flag, entries, byte counts and blocked slots.
 */
using System.Collections.Generic;
using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

public sealed record ExtendedKeysInfo(
	bool Supported,
	IReadOnlyList<ExtendedKeyRecord> Entries,
	int AreaBytes,
	int FreeBytes,
	IReadOnlyList<int> BlockedSlots)
{
	/// <summary>
	/// Not a constructor parameter, so it defaults to false unless set in an object initializer.
	/// </summary>
	public bool Repaired { get; init; }
}
