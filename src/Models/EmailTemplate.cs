/*
 * Plain template record, and each one starts with a new 32-hex-digit id, a placeholder name and
 * LastEdited set to local time.
 */
using System;

namespace JALLETO.App.Models;

public class EmailTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New Template";
    public string Subject { get; set; } = string.Empty;
    public string BodyXaml { get; set; } = string.Empty;
    public DateTime LastEdited { get; set; } = DateTime.Now;
    public int UseCount { get; set; }
}
