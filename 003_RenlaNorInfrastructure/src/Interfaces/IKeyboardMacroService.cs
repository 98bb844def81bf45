using RenlaNor.Infrastructure.Classes;

namespace RenlaNor.Infrastructure.Interfaces;

public interface IKeyboardMacroService
{
    // Uploads the macro library to the device.
    Task<bool> UploadMacrosAsync(
        IReadOnlyList<MacroLibraryEntry> entries,
        CancellationToken cancellationToken = default);
}
