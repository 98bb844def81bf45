/*
 * Decodes the 0x05 state report: byte 2 holds the report-rate code, byte 3 the stage, and an
 * optional byte 4 the LED effect.
 */
namespace RenlaNor.Infrastructure.Classes
{
    // Parse of the 0x05 state report. The effect byte is also exposed when present.

    public static class X43StateReport
    {
        public const byte ReportId = 0x05;

        public const int MaxStage = 7;

        public static bool TryParse(ReadOnlySpan<byte> report,
            out int stage, out int reportRateHz, out int ledEffect)
        {
            // The outs get these values first, so a rejected report leaves -1, 0 and -1 in them.
            stage = -1; reportRateHz = 0; ledEffect = -1;
            if (report.Length < 4 || report[0] != ReportId)
                return false;

            byte rawStage = report[3];
            // A stage above 7 becomes -1 but still returns true; for example, raw 9 gives -1.
            stage = rawStage <= MaxStage ? rawStage : -1;
            reportRateHz = X43Settings.HzFromReportRateByte(report[2]);
            // A four-byte report parses, and ledEffect then stays -1.
            if (report.Length >= 5)
                ledEffect = report[4];
            return true;
        }
    }
}
