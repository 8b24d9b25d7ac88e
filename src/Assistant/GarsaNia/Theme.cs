using System.Drawing.Drawing2D;

namespace GarsaNia;

// The dark palette of the assistant's windows (the launcher's update window uses the same colours).
static class Theme
{
 internal static readonly Color Background=Color.FromArgb(16,18,25),Panel=Color.FromArgb(24,27,37),Text=Color.FromArgb(236,238,246),Muted=Color.FromArgb(159,166,186),Accent=Color.FromArgb(139,124,246),Green=Color.FromArgb(99,208,159),Border=Color.FromArgb(38,42,56);
 internal static Font Font(float size,FontStyle style=FontStyle.Regular)=>new("Microsoft YaHei UI",size,style);
 internal static Label Label(string text,float size,bool bold=false)=>new(){Text=text,Font=Font(size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=Text,BackColor=Color.Transparent,AutoSize=false};
 internal static GraphicsPath Round(Rectangle r,int radius){var p=new GraphicsPath();var d=radius*2;p.AddArc(r.X,r.Y,d,d,180,90);p.AddArc(r.Right-d,r.Y,d,d,270,90);p.AddArc(r.Right-d,r.Bottom-d,d,d,0,90);p.AddArc(r.X,r.Bottom-d,d,d,90,90);p.CloseFigure();return p;}
}

// A rounded panel with a thin border.
class Card:Panel
{
 protected readonly int Radius;
 internal Card(int radius=14){Radius=radius;DoubleBuffered=true;BackColor=Theme.Background;ForeColor=Theme.Text;}
 protected virtual Color Fill=>Theme.Panel;
 protected override void OnPaint(PaintEventArgs e)
 {
  e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
  using var path=Theme.Round(new Rectangle(0,0,Width-1,Height-1),Radius);using var fill=new SolidBrush(Fill);using var pen=new Pen(Theme.Border);
  e.Graphics.FillPath(fill,path);e.Graphics.DrawPath(pen,path);base.OnPaint(e);
 }
 protected override void OnResize(EventArgs e){base.OnResize(e);Invalidate();}
}

// The inset status area inside a card.
sealed class StatusPanel:Card
{
 internal StatusPanel():base(10){BackColor=Theme.Panel;}
 protected override Color Fill=>Theme.Background;
}

// A flat rounded button; the primary one is filled with the accent colour.
sealed class SoftButton:Button
{
 readonly bool primary;
 internal SoftButton(string text,bool primary=false){this.primary=primary;Text=text;FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;BackColor=primary?Theme.Accent:Theme.Border;ForeColor=Theme.Text;Font=Theme.Font(10,primary?FontStyle.Bold:FontStyle.Regular);Cursor=Cursors.Hand;Size=new(160,44);}
 protected override void OnPaint(PaintEventArgs e)
 {
  var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(Parent?.BackColor??Theme.Background);
  using var path=Theme.Round(new Rectangle(0,0,Width-1,Height-1),10);using var fill=new SolidBrush(Enabled?BackColor:Color.FromArgb(30,33,44));
  g.FillPath(fill,path);
  if(!primary){using var pen=new Pen(Color.FromArgb(58,63,82));g.DrawPath(pen,path);}
  TextRenderer.DrawText(g,Text,Font,new Rectangle(8,0,Width-16,Height),Enabled?ForeColor:Theme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine);
 }
}

// The round arrow that marks a card as upload (up) or download.
sealed class SyncDirectionIcon:Control
{
 readonly bool up;
 internal SyncDirectionIcon(bool up){this.up=up;DoubleBuffered=true;BackColor=Theme.Panel;}
 protected override void OnPaint(PaintEventArgs e)
 {
  var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(BackColor);
  var color=up?Theme.Accent:Theme.Green;using var fill=new SolidBrush(Color.FromArgb(48,color));using var pen=new Pen(color,3){StartCap=LineCap.Round,EndCap=LineCap.Round};
  g.FillEllipse(fill,1,1,Width-3,Height-3);
  float x=Width/2f,top=Height*0.28f,bottom=Height*0.72f,tip=up?top:bottom,wing=Height*0.16f*(up?1:-1);
  g.DrawLine(pen,x,top,x,bottom);g.DrawLine(pen,x,tip,x-wing*(up?1:-1),tip+wing);g.DrawLine(pen,x,tip,x+wing*(up?1:-1),tip+wing);
 }
}
