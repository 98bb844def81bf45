/*
 * Two profile page sections, Account and Security, numbered zero and one.
 */
namespace RenlaNor.App.ViewModels;

public enum ProfileSection
{
    Account,
    Security,
}
