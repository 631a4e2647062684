/*
 * Defines a four-value enumeration of button kinds: Primary, Secondary, Ghost, Danger.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GameLauncher
{
    enum BtnKind { Primary, Secondary, Ghost, Danger }
}
