/*
 * The items of one page, with a TotalCount held as a long.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class PagedResponse<T>
{
    public List<T>? Items { get; set; }
    public long TotalCount { get; set; }
}
