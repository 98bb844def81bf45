/*
 * Pairs loading profile state from the server with a local clear.
 */
namespace RenlaNor.App.Services;

public interface IProfileSession
{
    Task LoadFromServerAsync();
    void ClearLocalState();
}
