// Stands in for an open handle on a physical HID interface: HidSharp's HidStream over a
// StandInHidDevice, with the reply queue a real handle has.
using System.Collections.Concurrent;
using HidSharp;

namespace RenlaNor.Stubs.Devices;

/// <summary>
/// Write hands the report to the device, which queues its replies here; Read takes the next one
/// or, after ReadTimeout, throws TimeoutException as HidSharp does. SetFeature/GetFeature go
/// to the device the same way, GetFeature reading the answer to the last SetFeature, or with
/// none, the device's report of the id in the buffer's first byte.
/// </summary>
public sealed class StandInHidStream : HidStream
{
    private readonly StandInHidDevice _device;
    private readonly BlockingCollection<byte[]> _replies = new();
    private byte[]? _featureAnswer;

    internal StandInHidStream(StandInHidDevice device) : base(device)
    {
        _device = device;
        ReadTimeout = 3000;
        WriteTimeout = 3000;
    }

    public override int ReadTimeout { get; set; }
    public override int WriteTimeout { get; set; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (!_replies.TryTake(out var reply, ReadTimeout < 0 ? Timeout.Infinite : ReadTimeout))
            throw new TimeoutException("The stand-in device sent no report.");
        int n = Math.Min(count, reply.Length);
        Array.Copy(reply, 0, buffer, offset, n);
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        var report = buffer.AsSpan(offset, count).ToArray();
        if (_device.Answers) _device.OnOutputReport(report, _replies.Add);
    }

    public override void SetFeature(byte[] buffer, int offset, int count)
    {
        var report = buffer.AsSpan(offset, count).ToArray();
        _featureAnswer = _device.Answers ? _device.OnSetFeature(report) : null;
    }

    public override void GetFeature(byte[] buffer, int offset, int count)
    {
        // A device that did not answer the last SetFeature, or has no report of that id, makes GetFeature time out.
        var answer = _featureAnswer ?? (_device.Answers ? _device.OnGetFeature(buffer[offset]) : null);
        if (answer is null)
            throw new TimeoutException("The stand-in device answered no feature report.");
        Array.Copy(answer, 0, buffer, offset, Math.Min(count, answer.Length));
    }

    public override void Flush() { }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _replies.Dispose();
        base.Dispose(disposing);
    }
}
