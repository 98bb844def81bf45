using RenlaNor.App.Models;

namespace RenlaNor.App.Services;

/// <summary>
/// In-memory per-user state for the current process, holding the device
/// records shown and edited in the UI.
/// </summary>
public sealed class UserSession
{
    /// <summary>
    /// Fixed at construction; the device ids below are unique only within this session.
    /// </summary>
    public Guid SessionId { get; }
    public List<DeviceRecord> Devices { get; } = new();

    private readonly Lock _gate = new();
    private int _nextId = 1;

    public UserSession(Guid sessionId)
    {
        SessionId = sessionId;
    }

    /// <summary>Seeds the session with existing records.</summary>
    public UserSession(Guid sessionId, IEnumerable<DeviceRecord> existing) : this(sessionId)
    {
        // Seeding takes no lock, because the instance is not yet shared while the constructor
        // runs.
        foreach (var record in existing)
        {
            Devices.Add(record);
            // This keeps new ids above every seeded id. For example, seeded ids 3 and 7 give a
            // next id of 8, even when records arrive out of order.
            if (record.Id >= _nextId) _nextId = record.Id + 1;
        }
    }

    /// <summary>Adds a new record or replaces the record with the same id.</summary>
    public int UpsertDevice(DeviceRecord record)
    {
        using (_gate.EnterScope())
        {
            // An id of zero or less always counts as new. A positive id that matches no record
            // also falls through, and that record is given a fresh id.
            int existing = record.Id > 0
                ? Devices.FindIndex(d => d.Id == record.Id)
                : -1;
            if (existing >= 0)
            {
                Devices[existing] = record;
                return record.Id;
            }
            // Assigns the id on the caller's own instance, so the caller sees the id that was
            // stored.
            record.Id = _nextId++;
            Devices.Add(record);
            return record.Id;
        }
    }

    public void RemoveDevice(int id)
    {
        using (_gate.EnterScope())
        {
            // An unknown id removes nothing and raises no error.
            Devices.RemoveAll(d => d.Id == id);
        }
    }

    /// <summary>Sets the low-battery band for one device record.</summary>
    public void SetDeviceLowBatteryBand(int id, int band)
    {
        using (_gate.EnterScope())
        {
            var i = Devices.FindIndex(d => d.Id == id);
            // An unknown id is ignored without error.
            if (i >= 0)
                Devices[i].LowBatteryAnnouncedBand = band;
        }
    }

    public DeviceRecord[] SnapshotDevices()
    {
        // The array is a copy of the list, but its elements are the same DeviceRecord objects that
        // the session holds.
        using (_gate.EnterScope())
            return Devices.ToArray();
    }
}
