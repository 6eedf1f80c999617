/*
 * A named prospect list holding leads, extra column names, editable header labels for the four
 * fixed columns and the names of fixed columns to hide; only Name raises change notices.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class ProspectList : ObservableObject
{
    /// <summary>
    /// A fresh GUID in N format, which is 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [ObservableProperty]
    private string _name = "New List";
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    public ObservableCollection<Lead> Leads { get; set; } = new();
    public List<string> CustomColumns { get; set; } = new();

    public string DomainColumnLabel { get; set; } = "DOMAIN";
    public string EmailColumnLabel { get; set; } = "EMAIL";
    public string NameColumnLabel { get; set; } = "NAME";
    public string StatusColumnLabel { get; set; } = "STATUS";
    public List<string> HiddenFixedColumns { get; set; } = new();
}
