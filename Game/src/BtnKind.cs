/*
 * Lists the visual styles a launcher button can take.
 */
using System.Windows.Forms;
namespace GameLauncher {
enum BtnKind { Primary, Secondary, Ghost, Danger }
}
