/*
 * The owner's contact details; every field is optional and may be null.
 */
namespace Seltabex.Display.Models;

public sealed class OwnerContact
{
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? FirstName { get; set; }
    public string? FullName { get; set; }
}
