/*
 * Maps report rates in hertz to the X43 report-rate byte and back.
 */
namespace RenlaNor.Infrastructure.Classes
{
    // X43 report-rate byte helpers.

    public static class X43Settings
    {
        /// <summary>
        /// Unlisted rates fall back to 0x01, the 1000 Hz code; for example, 2000 gives 0x01.
        /// </summary>
        public static byte ReportRateByte(int hz) => hz switch
        {
            1000 => 0x01,
            500  => 0x02,
            250  => 0x04,
            125  => 0x08,
            _    => 0x01,
        };

        /// <summary>
        /// Unknown bytes give 0 rather than a rate, so 0x03 decodes to 0.
        /// </summary>
        public static int HzFromReportRateByte(byte raw) => raw switch
        {
            0x01 => 1000,
            0x02 => 500,
            0x04 => 250,
            0x08 => 125,
            _    => 0,
        };
    }
}
