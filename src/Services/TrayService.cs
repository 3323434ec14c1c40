using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BeldeRa.Services
{
    /// <summary>
    /// Icono en la bandeja: abre la ventana, cancela el apagado, pospone y sale.
    /// Usa NotifyIcon de WinForms (la forma clásica y fiable). Aparece en el área de notificación de Windows.
    /// </summary>
    public sealed class TrayService : IDisposable
    {
        private readonly NotifyIcon _icon;
        private readonly Icon _image;
        private readonly ToolStripMenuItem _postpone;
        /// <summary>
        /// This holds the action for the most recently shown balloon only. A newer balloon replaces
        /// it.
        /// </summary>
        private Action _balloonClick;

        public event EventHandler OpenRequested;
        public event EventHandler CancelRequested;
        public event EventHandler PostponeRequested;
        public event EventHandler ExitRequested;

        // Colores del menú, tomados de la ventana.
        private static readonly Color MenuBack = Color.FromArgb(27, 31, 42);
        private static readonly Color MenuHover = Color.FromArgb(46, 52, 70);
        private static readonly Color MenuLine = Color.FromArgb(48, 54, 70);

        public TrayService()
        {
            _image = LoadIcon();
            var menu = new ContextMenuStrip
            {
                Renderer = new DarkMenuRenderer(),
                ShowImageMargin = false,
                Font = new Font("Segoe UI", 9.5f),
                Padding = new Padding(4),
            };
            var open   = new ToolStripMenuItem("Abrir BeldeRa") { Font = new Font("Segoe UI Semibold", 9.5f) };
            open.Click += (s, e) => OpenRequested?.Invoke(this, EventArgs.Empty);

            // Postpone starts disabled and is enabled by the owner through SetCanPostpone.
            _postpone = new ToolStripMenuItem("Posponer 10 min") { Enabled = false };
            _postpone.Click += (s, e) => PostponeRequested?.Invoke(this, EventArgs.Empty);

            var cancel = new ToolStripMenuItem("Cancelar apagado");
            cancel.Click += (s, e) => CancelRequested?.Invoke(this, EventArgs.Empty);

            var exit   = new ToolStripMenuItem("Salir");
            exit.Click += (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty);

            foreach (var mi in new[] { open, _postpone, cancel, exit })
                mi.Padding = new Padding(6, 5, 18, 5);

            menu.Items.Add(open);
            menu.Items.Add(_postpone);
            menu.Items.Add(cancel);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);

            _icon = new NotifyIcon
            {
                Icon = _image,
                Text = "BeldeRa",
                ContextMenuStrip = menu,
                Visible = true,
            };
            // The action is cleared before it runs, so one balloon click triggers it at most once,
            // even if the action shows a new balloon.
            _icon.BalloonTipClicked += (s, e) =>
            {
                var action = _balloonClick;
                _balloonClick = null;
                action?.Invoke();
            };
            // Closing or timing out a balloon drops its action, so a later click cannot run a
            // stale one.
            _icon.BalloonTipClosed += (s, e) => _balloonClick = null;
            _icon.MouseClick += (s, e) =>
            {
                // A left click opens the window. A right click is left to show the context menu.
                if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(this, EventArgs.Empty);
            };
        }

        public void SetTooltip(string text)
        {
            // Longer text would make the NotifyIcon.Text setter throw, so it is cut to 63
            // characters. The caller must not pass null.
            _icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;   // el campo Text admite como máximo 63 caracteres
        }

        public void SetCanPostpone(bool can) => _postpone.Enabled = can;

        /// <summary>Muestra un globito. Si se pasa <paramref name="onClick"/>, se ejecuta al hacer clic en el globito.</summary>
        public void ShowBalloon(string title, string text, bool warning = false, Action onClick = null)
        {
            _balloonClick = onClick;
            // Windows may show the balloon for a different time than the 6 seconds requested.
            _icon.ShowBalloonTip(6000, title, text, warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        /// <summary>
        /// Carga el .ico de los recursos en el tamaño de icono pequeño del sistema.
        /// Si no se puede, lo dibuja IconFactory.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                var info = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/icon.ico"));
                if (info?.Stream != null)
                    using (var s = info.Stream)
                        return new Icon(s, SystemInformation.SmallIconSize);
            }
            catch { }
            // If the resource is missing or unreadable, a drawn icon is used instead.
            return IconFactory.Create(SystemInformation.SmallIconSize.Width);
        }

        public void Dispose()
        {
            // Hiding the icon first removes it from the notification area right away, instead of
            // leaving a ghost icon until the mouse passes over it.
            _icon.Visible = false;
            _icon.Dispose();
            // The Icon is disposed after the NotifyIcon that uses it.
            _image.Dispose();
        }

        /// <summary>Menú oscuro, a juego con la ventana (el de Windows sale blanco).</summary>
        private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Texto claro sobre el fondo oscuro; gris si la opción está desactivada.
                e.TextColor = e.Item.Enabled ? Color.FromArgb(238, 240, 246) : Color.FromArgb(90, 97, 120);
                base.OnRenderItemText(e);
            }
        }

        private sealed class DarkColors : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => MenuBack;
            public override Color MenuBorder => MenuLine;
            /// <summary>
            /// The hover border uses the same colour as the hover fill, so no outline is visible
            /// around the selected item.
            /// </summary>
            public override Color MenuItemBorder => MenuHover;
            public override Color MenuItemSelected => MenuHover;
            public override Color MenuItemSelectedGradientBegin => MenuHover;
            public override Color MenuItemSelectedGradientEnd => MenuHover;
            public override Color ImageMarginGradientBegin => MenuBack;
            public override Color ImageMarginGradientMiddle => MenuBack;
            public override Color ImageMarginGradientEnd => MenuBack;
            public override Color SeparatorDark => MenuLine;
            /// <summary>
            /// The light separator line matches the background, so only the dark line shows.
            /// </summary>
            public override Color SeparatorLight => MenuBack;
        }
    }
}
