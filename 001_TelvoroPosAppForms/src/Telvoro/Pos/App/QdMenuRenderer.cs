using System.Windows.Forms;

namespace Telvoro.Pos.App
{
    /// <summary>菜单渲染：配色取 QdMenuColorTable，文字用主题正文色。</summary>
    internal sealed class QdMenuRenderer : ToolStripProfessionalRenderer
    {
        public QdMenuRenderer() : base(new QdMenuColorTable())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? UiKit.TextMain : UiKit.TextHint;
            base.OnRenderItemText(e);
        }
    }
}
