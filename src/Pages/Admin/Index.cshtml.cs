/*
 * Empty page model that defines no handlers or state.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace maintenance.Pages.Admin;

public class IndexModel : PageModel {}
