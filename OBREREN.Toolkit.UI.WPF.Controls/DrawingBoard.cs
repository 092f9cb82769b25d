/*
 * Lets the user draw lines, chains of line segments, angles, arrows, rectangles, ellipses and text
 * with the mouse, and measures lengths and angles while they are drawn. The board's mouse handlers
 * run a small state machine: a press or release creates an element through a Draw* helper and
 * ObjectDrawingRequest, mouse moves update MousePoint and Calcul, and a later release fixes the
 * element through a Fixed* helper and ObjectDrawedRequest. Fixed positions and sizes are stored as
 * fractions of the board's actual size and bound back through ActualWidth and ActualHeight, so
 * finished drawings follow resizing. Pieces drawn together share a Tag made of a three-letter kind
 * and a counter, and undo, erase, cancel, save and load all use that tag to treat them as one
 * group.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using OBREREN.Toolkit.WPF.Media;
using OBREREN.Toolkit.Xaml.Math;
using OBREREN.Toolkit.UI.WPF.Shapes;
using Rectangle=System.Windows.Shapes.Rectangle;
using TextBox=System.Windows.Controls.TextBox;
using Line=System.Windows.Shapes.Line;
using Ellipse=System.Windows.Shapes.Ellipse;
using Path=System.IO.Path;
using SaveFileDialog=System.Windows.Forms.SaveFileDialog;
using OpenFileDialog=System.Windows.Forms.OpenFileDialog;
using DialogResult=System.Windows.Forms.DialogResult;
using XamlXmlReader=System.Xaml.XamlXmlReader;
using XamlNodeType=System.Xaml.XamlNodeType;

namespace OBREREN.Toolkit.UI.WPF.Controls
{
    /// <summary>
    /// Implements INotifyPropertyChanged for the plain CLR properties Children, MousePoint and
    /// Calcul. The element bindings built in the Tools region use these as sources, alongside the
    /// dependency properties.
    /// </summary>
    public class DrawingBoard : Control, INotifyPropertyChanged
    {
        #region Members
        /// <summary>
        /// Head size given to every arrow, both when it is drawn and when it is reloaded. Load sets
        /// these again after parsing.
        /// </summary>
        private const double ArrowHeadHeight = 8;
        private const double ArrowHeadWidth = 20;
        public static readonly DependencyProperty DrawingModeProperty;
        public static readonly DependencyProperty AutomaticMultiLineProperty;
        public static readonly DependencyProperty MeasureVisibilityProperty;
        public static readonly DependencyProperty MeasureStringFormatProperty;
        public static readonly DependencyProperty MeasureRatioTransformProperty;
        /// <summary>
        /// MeasureBaseWidth and MeasureBaseHeight are 0 until the first drawing starts, meaning
        /// "not yet captured". OnMouseMove scales lengths by the ratio of these to the current
        /// actual size.
        /// </summary>
        public static readonly DependencyProperty MeasureBaseWidthProperty;
        public static readonly DependencyProperty MeasureBaseHeightProperty;
        public static readonly DependencyProperty CornerRadiusProperty;
        public static readonly DependencyProperty FillProperty;
        public static readonly DependencyProperty StrokeProperty;
        public static readonly DependencyProperty StrokeThicknessProperty;
        /// <summary>
        /// Points released so far in Angle mode: empty before the first click, one after it, and
        /// two once the first arm is fixed. OnMouseMove computes the angle only when there are two.
        /// ObjectDrawedRequest and ObjectCancelRequest empty the list.
        /// </summary>
        private readonly List<Point> anglePoint = new List<Point>();
        /// <summary>
        /// Each entry is one tag group removed by Undo, in the order the group appeared in
        /// Children. Redo pops an entry and re-adds it. Completing any new drawing clears the
        /// stack, so an undone group cannot reappear on top of newer work.
        /// </summary>
        private readonly Stack<List<FrameworkElement>> undoneObjects = new Stack<List<FrameworkElement>>();
        /// <summary>
        /// One Binding to MeasureVisibility shared by every measure label, so changing that
        /// property shows or hides all labels at once. The constructor fills in its source and
        /// path.
        /// </summary>
        private readonly Binding bindingVisibility = new Binding();
        /// <summary>
        /// Element under construction, or null when no drawing is in progress. Many mouse-up
        /// branches and OnMouseMove check it before acting.
        /// </summary>
        private FrameworkElement currentDraw;
        private ObservableCollection<FrameworkElement> children = new ObservableCollection<FrameworkElement>();
        /// <summary>
        /// True while Line mode is chaining segments after a click with almost no drag. While it is
        /// set, left presses are ignored, each left release starts a new segment, and a right
        /// release ends the chain.
        /// </summary>
        private bool specialLine;
        /// <summary>
        /// Number appended to the next tag. It rises by one only when a drawing completes, so every
        /// piece of one drawing (segments and labels) gets the same number.
        /// </summary>
        private int countDraw;
        /// <summary>
        /// Last pointer position relative to the board; it stays (-1, -1) until the first mouse
        /// move.
        /// </summary>
        private Point mousePoint = new Point(-1, -1);
        /// <summary>
        /// Builder holding the last tag made by SetTag. ObjectCancelRequest reads it to remove
        /// every element of the unfinished drawing, which relies on SetTag having run for the
        /// current drawing.
        /// </summary>
        private StringBuilder tag;
        /// <summary>
        /// Label of the segment currently being measured. CreateMeasure sets it, and FixedMeasure
        /// freezes its text and then sets it to null, so the two calls must come in pairs.
        /// </summary>
        private TextBlock measureControl;
        private double calcul;

        #endregion

        static DrawingBoard()
        {
            // Default mode is Angle. A change runs DrawingModePropertyChanged, which cancels any
            // drawing in progress.
            DrawingModeProperty = DependencyProperty.Register("DrawingMode", typeof (DrawingMode), typeof (DrawingBoard), new PropertyMetadata(DrawingMode.Angle, DrawingModePropertyChanged));
            // When true, a click without dragging in Line mode starts a chain of segments instead
            // of finishing a line.
            AutomaticMultiLineProperty = DependencyProperty.Register("AutomaticMultiLine", typeof(bool), typeof(DrawingBoard), new PropertyMetadata(true));
            MeasureVisibilityProperty = DependencyProperty.Register("MeasureVisibility", typeof (Visibility), typeof (DrawingBoard), new PropertyMetadata(Visibility.Visible));
            // Unit text placed inside the measure format string. Its callback rewrites the text
            // binding of every existing length label.
            MeasureStringFormatProperty = DependencyProperty.Register("MeasureStringFormat", typeof (string), typeof (DrawingBoard), new PropertyMetadata("px", MeasureStringFormatPropertyChanged));
            // Passed to MeasureConverter with every length and written to the saved header.
            MeasureRatioTransformProperty = DependencyProperty.Register("MeasureRatioTransform", typeof (double), typeof (DrawingBoard), new PropertyMetadata(1.0));
            // A value of zero means "not captured yet"; ObjectDrawingRequest fills both base sizes
            // from the actual size when the first drawing starts.
            MeasureBaseWidthProperty = DependencyProperty.Register("MeasureBaseWidth", typeof (double), typeof (DrawingBoard), new PropertyMetadata(0.0));
            MeasureBaseHeightProperty = DependencyProperty.Register("MeasureBaseHeight", typeof (double), typeof (DrawingBoard), new PropertyMetadata(0.0));
            CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(DrawingBoard), new PropertyMetadata(new CornerRadius(0)));
            // Fill, Stroke and StrokeThickness are copied onto each new shape at creation, so
            // changing them later does not restyle existing drawings.
            FillProperty = DependencyProperty.Register("Fill", typeof(Brush), typeof(DrawingBoard), new PropertyMetadata(Brushes.Transparent));
            StrokeProperty = DependencyProperty.Register("Stroke", typeof(Brush), typeof(DrawingBoard), new PropertyMetadata(Brushes.Black));
            StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(DrawingBoard), new PropertyMetadata(1.0));

            // Makes the control look up a default style keyed by its own type instead of
            // inheriting Control's style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawingBoard), new FrameworkPropertyMetadata(typeof(DrawingBoard)));
        }

        public DrawingBoard()
        {
            // Set here rather than in the field initializer because a field initializer cannot
            // reference this. Labels created later all reuse this binding.
            bindingVisibility.Source = this;
            bindingVisibility.Path = new PropertyPath("MeasureVisibility");

            // All drawing input arrives through these four handlers on the board. The handlers
            // attached to each element serve only Rubber mode.
            MouseMove += OnMouseMove;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            MouseRightButtonUp += OnMouseRightButtonUp;
        }

        #region Events

        public delegate void NotifyObjectDrawingEventHandler(object sender);
        public delegate void NotifyObjectDrawnEventHandler(object sender);
        public delegate void NotifyCancelEventHandler(object sender);

        /// <summary>
        /// NotifyObjectDrawing is raised when a drawing starts and again for each new MultiLine
        /// segment. NotifyObjectDrawn is raised when a drawing completes. NotifyCancel is raised on
        /// every cancel, including each change of DrawingMode.
        /// </summary>
        public event NotifyObjectDrawingEventHandler NotifyObjectDrawing;
        public event NotifyObjectDrawnEventHandler NotifyObjectDrawn;
        public event NotifyCancelEventHandler NotifyCancel;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        #region Properties

        /// <summary>
        /// Every drawn element, in creation order; Undo takes the tag of the last item as the most
        /// recent group. Replacing the collection raises PropertyChanged but copies nothing from
        /// the old one.
        /// </summary>
        public ObservableCollection<FrameworkElement> Children
        {
            get { return children; }
            set
            {
                children = value;
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Children"));
            }
        }

        /// <summary>
        /// Raising PropertyChanged here is what moves live endpoints. The bindings from
        /// GetBindingGrabMouseAlignementValue read MousePoint.X and MousePoint.Y from this object.
        /// </summary>
        public Point MousePoint
        {
            get { return mousePoint; }
            set
            {
                mousePoint = value;
                
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("MousePoint"));
            }
        }

        /// <summary>
        /// Length or angle of the element being drawn, computed in OnMouseMove. Live labels bind to
        /// it, and FixedMeasure copies its current value into a fixed binding. It is reset to 0
        /// whenever a drawing completes or is cancelled.
        /// </summary>
        public double Calcul
        {
            get { return calcul; }
            set
            {
                calcul = value;
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Calcul"));
            }
        }

        #endregion
        #region Dependency Properties

        public DrawingMode DrawingMode
        {
            get { return (DrawingMode) GetValue(DrawingModeProperty); }
            set { SetValue(DrawingModeProperty, value); }
        }

        public bool AutomaticMultiLine
        {
            get { return (bool)GetValue(AutomaticMultiLineProperty); }
            set { SetValue(AutomaticMultiLineProperty, value); }
        }

        public Visibility MeasureVisibility
        {
            get { return (Visibility) GetValue(MeasureVisibilityProperty); }
            set { SetValue(MeasureVisibilityProperty, value); }
        }

        public string MeasureStringFormat
        {
            get { return (string) GetValue(MeasureStringFormatProperty); }
            set { SetValue(MeasureStringFormatProperty, value); }
        }

        public Double MeasureRatioTransform
        {
            get { return (Double)GetValue(MeasureRatioTransformProperty); }
            set { SetValue(MeasureRatioTransformProperty, value); }
        }

        public double MeasureBaseWidth
        {
            get { return (double) GetValue(MeasureBaseWidthProperty); }
            set { SetValue(MeasureBaseWidthProperty, value); }
        }

        public double MeasureBaseHeight
        {
            get { return (double) GetValue(MeasureBaseHeightProperty); }
            set { SetValue(MeasureBaseHeightProperty, value); }
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Does nothing on an empty board, so this path never reaches the branch of Save that
        /// deletes a file. The dialog result is not inspected; instead, an empty FileName skips the
        /// save.
        /// </summary>
        public void SaveShowDialog()
        {
            if (Children.Count == 0) return;

            SaveFileDialog dialog = new SaveFileDialog {InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)};
            dialog.Filter = "Document Xml|*.xml;*.xml";
            dialog.ShowDialog();

            if (string.IsNullOrEmpty(dialog.FileName) == false)
                Save(dialog.FileName);
        }

        public void Save(string uri)
        {
            if (Children.Count != 0)
            {
                // Cancelling first removes the unfinished drawing, including a length label still
                // bound to the mouse. A text box being typed is committed instead. Either way,
                // only finished elements are serialized.
                if (currentDraw != null)
                    ObjectCancelRequest(currentDraw);

                // Falls back to the declared size when the control has not been laid out yet. For
                // example, ActualWidth 0 with Width 800 divides by 800. If neither size is
                // available, the method returns before the document is created.
                double width        = (ActualWidth == 0 && Width > 0) ? Width : ActualWidth;
                double height       = (ActualHeight == 0 && Height > 0) ? Height : ActualHeight;

                if (width == 0 || height == 0) return;
                
                string saveControl  = null;
                FileInfo file       = new FileInfo(uri);
                StreamWriter writer = file.CreateText();

                writer.WriteLine(MeasureBaseWidth);
                writer.WriteLine(MeasureBaseHeight);
                writer.WriteLine(MeasureRatioTransform);
                writer.WriteLine(MeasureStringFormat);
                writer.WriteLine(FontSize);
                
                // Each branch divides the values of the XamlClone result, not of the element on
                // the board. For example, a line end at X2 = 200 on a board 800 wide is saved as
                // 0.25.
                foreach (FrameworkElement element in Children)
                {
                    if (element is Line)
                    {
                        Line line = (element as Line).XamlClone();
                        line.X1 /= width;
                        line.Y1 /= height;
                        line.X2 /= width;
                        line.Y2 /= height;

                        saveControl = XamlWriter.Save(line);
                    }
                    else if (element is Arrow)
                    {
                        Arrow arrow = (element as Arrow).XamlClone();
                        arrow.X1 /= width;
                        arrow.Y1 /= height;
                        arrow.X2 /= width;
                        arrow.Y2 /= height;
                       
                        saveControl = XamlWriter.Save(arrow);
                    }
                    else if (element is Rectangle)
                    {
                        Rectangle rectangle = (element as Rectangle).XamlClone();
                        // Only Left and Top carry position; right and bottom are written as 0, the
                        // same as the margin bindings produce.
                        rectangle.Margin = new Thickness(rectangle.Margin.Left / width, rectangle.Margin.Top / height, 0, 0);
                        rectangle.Width /= width;
                        rectangle.Height /= height;

                        saveControl = XamlWriter.Save(rectangle);
                    }
                    else if (element is Ellipse)
                    {
                        Ellipse ellipse = (element as Ellipse).XamlClone();
                        ellipse.Margin = new Thickness(ellipse.Margin.Left / width, ellipse.Margin.Top / height, 0, 0);
                        ellipse.Width /= width;
                        ellipse.Height /= height;

                        saveControl = XamlWriter.Save(ellipse);
                    }
                    else if (element is TextBlock)
                    {
                        TextBlock textBlock = (element as TextBlock).XamlClone();
                       
                        if (element.Tag.ToString().Contains("Lin"))
                        {
                            BindingBase bindingBase         = BindingOperations.GetBindingBase(element, TextBlock.TextProperty);
                            MultiBinding measureBinding     = bindingBase as MultiBinding;
                            double measure                  = (double) measureBinding.ConverterParameter;

                            textBlock.Text = measure.ToString();
                        }

                        textBlock.Margin = new Thickness(textBlock.Margin.Left / width, textBlock.Margin.Top / height, 0, 0);
                        saveControl = XamlWriter.Save(textBlock);
                    }
                   
                    // Load reads the document one line at a time and parses each line as a single
                    // element, so each element must stay on its own line.
                    writer.WriteLine(saveControl);
                }

                writer.Close();
            }
            else
            {
                // Saving an empty board removes any document already at uri rather than leaving
                // older content there.
                if (File.Exists(uri))
                    File.Delete(uri);
            }
        }

        /// <summary>
        /// Loading happens only on an OK result. append decides whether the drawings already on the
        /// board are kept.
        /// </summary>
        public void LoadShowDialog(bool append)
        {
            OpenFileDialog dialog = new OpenFileDialog { InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) };
            dialog.Filter = "Document Xml|*.xml;*.xml";
            dialog.Multiselect = false;

            DialogResult result = dialog.ShowDialog();

            if (result == DialogResult.OK)
                Load(dialog.FileName, append);
        }

        /// <summary>
        /// Reads the format that Save writes. The header overwrites the measure settings and
        /// FontSize even when appending. Each remaining line is checked by VerifyDrawingXaml,
        /// parsed, rebound so its stored ratios are driven by the board's live size, wired for the
        /// eraser, renumbered and appended to Children. A line that fails the check throws out of
        /// the method: elements already added stay, and the finally block closes the reader.
        /// </summary>
        public void Load(string uri, bool append)
        {
            if (File.Exists(uri) == false) return;
            // Only Children is cleared. countDraw keeps rising, so new tags do not repeat numbers
            // already used in this session.
            if(append == false) Children.Clear();

            StreamReader reader = new StreamReader(uri);

            try
            {
                // An empty document changes nothing further, although the board was already
                // cleared above when append is false.
                if (reader.EndOfStream) return;
                string lineString = reader.ReadLine();

                MeasureBaseWidth = Convert.ToDouble(lineString);
                lineString = reader.ReadLine();

                MeasureBaseHeight = Convert.ToDouble(lineString);
                lineString = reader.ReadLine();

                MeasureRatioTransform = Convert.ToDouble(lineString);
                lineString = reader.ReadLine();

                MeasureStringFormat = lineString;
                lineString = reader.ReadLine();

                FontSize = Convert.ToDouble(lineString);
                // Offset for renumbering. Every loaded tag number is shifted by the counter's
                // value at the start of loading, so appended drawings do not share tags with
                // drawings already on the board.
                int firstDraw = countDraw;

                while ((lineString = reader.ReadLine()) != null)
                {
                    // Runs before XamlReader.Load, so a line containing an object of an unexpected
                    // type is refused before any object is built.
                    VerifyDrawingXaml(lineString);

                    using (XmlReader xmlReader = XmlReader.Create(new StringReader(lineString)))
                    {
                        FrameworkElement load = XamlReader.Load(xmlReader) as FrameworkElement;

                        if (load is Line)
                        {
                            Line loadAsLine = load as Line;

                            // The parsed X1 to Y2 already hold ratios from Save, the same form
                            // DrawLine passes after GetRatioValue. They become the converter
                            // parameters of bindings on ActualWidth and ActualHeight.
                            loadAsLine.SetBinding(Line.X1Property, GetBindingFixedAlignementValue(Orientation.Horizontal, loadAsLine.X1));
                            loadAsLine.SetBinding(Line.Y1Property, GetBindingFixedAlignementValue(Orientation.Vertical, loadAsLine.Y1));
                            loadAsLine.SetBinding(Line.X2Property, GetBindingFixedAlignementValue(Orientation.Horizontal, loadAsLine.X2));
                            loadAsLine.SetBinding(Line.Y2Property, GetBindingFixedAlignementValue(Orientation.Vertical, loadAsLine.Y2));

                            loadAsLine.MouseMove += OnDrawingMouseMove;
                            loadAsLine.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;
                        }
                        else if (load is Arrow)
                        {
                            Arrow loadAsArrow = load as Arrow;

                            // Gives loaded arrows the same head constants as newly drawn ones.
                            loadAsArrow.HeadHeight = ArrowHeadHeight;
                            loadAsArrow.HeadWidth = ArrowHeadWidth;

                            loadAsArrow.SetBinding(Arrow.X1Property, GetBindingFixedAlignementValue(Orientation.Horizontal, loadAsArrow.X1));
                            loadAsArrow.SetBinding(Arrow.Y1Property, GetBindingFixedAlignementValue(Orientation.Vertical, loadAsArrow.Y1));
                            loadAsArrow.SetBinding(Arrow.X2Property, GetBindingFixedAlignementValue(Orientation.Horizontal, loadAsArrow.X2));
                            loadAsArrow.SetBinding(Arrow.Y2Property, GetBindingFixedAlignementValue(Orientation.Vertical, loadAsArrow.Y2));

                            loadAsArrow.MouseMove += OnDrawingMouseMove;
                            loadAsArrow.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;
                        }
                        else if (load is Rectangle)
                        {
                            Rectangle loadAsRectangle = load as Rectangle;

                            // Margin, width and height are ratios as well. Position goes through
                            // the two-source margin binding, and size goes through single-axis
                            // bindings.
                            loadAsRectangle.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(loadAsRectangle.Margin));
                            loadAsRectangle.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, loadAsRectangle.Width));
                            loadAsRectangle.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, loadAsRectangle.Height));

                            loadAsRectangle.MouseMove += OnDrawingMouseMove;
                            loadAsRectangle.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;
                        }
                        else if (load is Ellipse)
                        {
                            Ellipse loadAsEllipse = load as Ellipse;

                            loadAsEllipse.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(loadAsEllipse.Margin));
                            loadAsEllipse.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, loadAsEllipse.Width));
                            loadAsEllipse.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, loadAsEllipse.Height));

                            loadAsEllipse.MouseMove += OnDrawingMouseMove;
                            loadAsEllipse.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;
                        }
                        else if (load is TextBlock)
                        {
                            TextBlock loadAsTextBlock = load as TextBlock;

                            // Length labels were saved as a bare number. It becomes the fixed
                            // distance again, formatted with the MeasureStringFormat just read
                            // from the header.
                            if (loadAsTextBlock.Tag.ToString().Contains("Lin"))
                            {
                                double distance = Convert.ToDouble(loadAsTextBlock.Text);
                                loadAsTextBlock.SetBinding(TextBlock.TextProperty, GetBindingFixedDistance(distance));
                            }
                           
                            // Length and angle labels rejoin the shared visibility binding, so
                            // MeasureVisibility controls them like freshly drawn labels. User text
                            // keeps its own visibility.
                            if (loadAsTextBlock.Tag.ToString().Contains("Lin") || loadAsTextBlock.Tag.ToString().Contains("Ang"))
                                loadAsTextBlock.SetBinding(VisibilityProperty, bindingVisibility);

                            loadAsTextBlock.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(loadAsTextBlock.Margin));

                            loadAsTextBlock.MouseMove += OnDrawingMouseMove;
                            loadAsTextBlock.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;
                        }

                        // A tag is a three-letter kind followed by a number. For example, with
                        // countDraw 4 when loading began, a saved "Lin2" becomes "Lin6" and
                        // countDraw rises to at least 7. Members of one saved group still share a
                        // number afterwards.
                        int loadDraw = firstDraw + Convert.ToInt32(load.Tag.ToString().Substring(3));
                        load.Tag = load.Tag.ToString().Substring(0, 3) + loadDraw;
                        countDraw = Math.Max(countDraw, loadDraw + 1);

                        Children.Add(load);
                    }
                }
            }
            finally
            {
                reader.Close();
                reader.Dispose();
            }
        }

        /// <summary>
        /// Removes the most recent group. Every child whose tag equals the tag of the last child (a
        /// line and its label, or all segments of a multi-line) is removed together and pushed for
        /// Redo. An in-progress drawing is cancelled first: it is removed, or committed if it is a
        /// text box.
        /// </summary>
        public void Undo()
        {
            if (currentDraw != null)
                ObjectCancelRequest(currentDraw);

            if (Children.Count == 0) return;

            string lastTag = Children[Children.Count - 1].Tag.ToString();
            // FindAll runs on a copy, so the search does not depend on Children, which RemoveAt
            // then modifies.
            undoneObjects.Push(new List<FrameworkElement>(Children).FindAll(element => element.Tag.ToString() == lastTag));
            RemoveAt(lastTag);
        }

        /// <summary>
        /// Re-adds the last undone group at the end of Children, which makes it the next candidate
        /// for Undo.
        /// </summary>
        public void Redo()
        {
            if (undoneObjects.Count == 0) return;

            foreach (FrameworkElement element in undoneObjects.Pop())
            {
                Children.Add(element);
            }
        }

        /// <summary>
        /// Leaves the undo stack and countDraw untouched.
        /// </summary>
        public void Clear()
        {
            Children.Clear();
        }

        /// <summary>
        /// Matches the tag string exactly, so "Lin1" does not remove "Lin12". Matches are collected
        /// first and removed afterwards, because removing items from an ObservableCollection during
        /// a foreach over it throws.
        /// </summary>
        public void RemoveAt(string tag)
        {
            List<FrameworkElement> removeElements = new List<FrameworkElement>();
            foreach(FrameworkElement element in Children)
            {
                 if (element.Tag.ToString() == tag) removeElements.Add(element);
            }

            if (removeElements.Count == 0) return;
            foreach(FrameworkElement element in removeElements)
            {
                Children.Remove(element);
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Marks draw as the element under construction. On the first drawing the base size is
        /// still 0, so the current actual size is captured, and lengths measured later are scaled
        /// to that size. This is also called for each new MultiLine segment.
        /// </summary>
        public void ObjectDrawingRequest(FrameworkElement draw)
        {
            currentDraw = draw;

            if (MeasureBaseWidth == 0 || MeasureBaseHeight == 0)
            {
                MeasureBaseWidth = ActualWidth;
                MeasureBaseHeight = ActualHeight;
            }

            if (NotifyObjectDrawing != null)
                NotifyObjectDrawing(this);
        }

        /// <summary>
        /// Completes the current drawing. Incrementing countDraw gives the next drawing a new tag,
        /// and clearing undoneObjects makes Redo unavailable once new work exists. The angle
        /// points, Calcul and chain mode are reset for the next drawing.
        /// </summary>
        public void ObjectDrawedRequest(FrameworkElement draw)
        {
            countDraw++;
            undoneObjects.Clear();
            currentDraw = null;
            anglePoint.Clear();
            Calcul = 0;
            specialLine = false;

            if (NotifyObjectDrawn != null)
                NotifyObjectDrawn(this);
        }

        /// <summary>
        /// A text box being typed is committed as a text block rather than discarded. Any other
        /// unfinished drawing is removed by its tag, together with its labels and any earlier
        /// segments of the same chain or multi-line. The state reset and NotifyCancel happen even
        /// when nothing was in progress.
        /// </summary>
        public void ObjectCancelRequest(FrameworkElement draw)
        {
            if (currentDraw != null)
            {
                if (currentDraw is TextBox)
                {
                    FixedText(currentDraw as TextBox);
                    ObjectDrawedRequest(currentDraw);
                }
                else
                    RemoveAt(tag.ToString());
            }

            currentDraw = null;
            anglePoint.Clear();
            Calcul = 0;
            specialLine = false;

            if (NotifyCancel != null)
                NotifyCancel(this);
        }

        /// <summary>
        /// Switching mode abandons any drawing in progress, so the new mode's handlers never
        /// continue an element of the old kind.
        /// </summary>
        private static void DrawingModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DrawingBoard drawingBoard = d as DrawingBoard;

            if (drawingBoard == null) return;

            drawingBoard.ObjectCancelRequest(drawingBoard);
            drawingBoard.ChangeCursor();
        }

        /// <summary>
        /// Rebuilds the text binding of every length label with the new units. A fixed label keeps
        /// its measure from ConverterParameter. A label still bound to the mouse gets a fresh live
        /// binding, which reads the already updated MeasureStringFormat.
        /// </summary>
        private static void MeasureStringFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DrawingBoard drawingBoard = d as DrawingBoard;

            if (drawingBoard == null) return;
            foreach (FrameworkElement element in drawingBoard.Children)
            {
                if (element is TextBlock && element.Tag.ToString().Contains("Lin"))
                {
                    double measure;
                    TextBlock textBlock             = element as TextBlock;
                    BindingBase bindingBase         = BindingOperations.GetBindingBase(textBlock, TextBlock.TextProperty);
                    MultiBinding measureBinding     = bindingBase as MultiBinding;

                    if (measureBinding != null && measureBinding.ConverterParameter != null)
                    {
                        measure = (double) measureBinding.ConverterParameter;
                    }
                    else
                    {
                        textBlock.SetBinding(TextBlock.TextProperty, drawingBoard.GetBindingGrabMouseDistance());
                        continue;
                    }

                    textBlock.SetBinding(TextBlock.TextProperty, drawingBoard.GetBindingFixedDistance(measure, (string)e.NewValue));
                }
            }
        }

        #endregion
        #region Events methods

        /// <summary>
        /// Updates MousePoint on every move, which drags any endpoint bound to the mouse. It then
        /// recomputes Calcul or resizes the shape, depending on the current mode.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            MousePoint = e.GetPosition(this);

            if (currentDraw == null) return;

            if (DrawingMode == DrawingMode.Line || DrawingMode == DrawingMode.MultiLine)
            {
                // This equals MeasureBaseWidth / ActualWidth, so lengths are expressed at the size
                // captured when the first drawing began. For example, with a base of 800 and a
                // board now 400 wide, the factor is 1 + 400/400 = 2, so a 100-pixel horizontal
                // segment is passed to GetDistance as 200 long.
                double fixedWidth   = 1 + (MeasureBaseWidth - ActualWidth) / ActualWidth;
                double fixedHeight  = 1 + (MeasureBaseHeight - ActualHeight) / ActualHeight;
                Line line           = currentDraw as Line;

                if (line != null)
                    Calcul = Distance.GetDistance((line.X1 * fixedWidth), (line.Y1 * fixedHeight), (line.X2 * fixedWidth), (line.Y2 * fixedHeight));

            }
            else if (DrawingMode == DrawingMode.Arrow)
            {
                double fixedWidth = 1 + (MeasureBaseWidth - ActualWidth) / ActualWidth;
                double fixedHeight = 1 + (MeasureBaseHeight - ActualHeight) / ActualHeight;
                Arrow arrow = currentDraw as Arrow;

                if (arrow != null)
                    Calcul = Distance.GetDistance((arrow.X1 * fixedWidth), (arrow.Y1 * fixedHeight), (arrow.X2 * fixedWidth), (arrow.Y2 * fixedHeight));
            }
            else if (DrawingMode == DrawingMode.Angle)
            {
                // Both fixed points are needed; before the second click there is no second arm, so
                // Calcul keeps its previous value.
                if (anglePoint.Count >= 2)
                    Calcul = Angle.GetAngle(anglePoint[1], anglePoint[0], MousePoint);
            }
            else if (DrawingMode == DrawingMode.Rectangle || DrawingMode == DrawingMode.Ellipse)
            {
                FrameworkElement element = currentDraw;
                double width, height;

                // Margin holds the pixel position of the pressed point, as produced by its
                // binding, so the size is the pointer's offset from that point.
                width = MousePoint.X - element.Margin.Left;
                height = MousePoint.Y - element.Margin.Top;

                // A negative offset becomes 0 (x minus x), so dragging up or left of the start
                // point leaves the shape with no extent rather than flipping it.
                if (width < 0) width -= width;
                if (height < 0) height -= height;

                // These are plain values while dragging. FixedRectangle or FixedEllipse later
                // replaces them with bindings relative to the board size.
                element.Width = width;
                element.Height = height;
            }
        }

        /// <summary>
        /// A press starts line, arrow, rectangle and ellipse drawings. MultiLine, Angle and Text
        /// start on release instead.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switch (DrawingMode)
            {
                case DrawingMode.Line:
                    // During a segment chain the press is ignored, because the release adds the
                    // next segment.
                    if (specialLine) break;

                    Line drawLine = DrawLine(MousePoint);
                    // Brushes are set before CreateMeasure, which copies the line's Stroke into
                    // the label's foreground.
                    drawLine.Fill = Fill;
                    drawLine.Stroke = Stroke;
                    drawLine.StrokeThickness = StrokeThickness;

                    ObjectDrawingRequest(drawLine);
                    // The label gets the same tag number as the line, because countDraw only
                    // changes when a drawing completes. Both are therefore undone, erased and
                    // saved as one group.
                    CreateMeasure(DrawingMode, drawLine);

                    break;
                case DrawingMode.Arrow:
                    Arrow drawArrow = DrawArrow(MousePoint);
                    drawArrow.Fill = Fill;
                    drawArrow.Stroke = Stroke;
                    drawArrow.StrokeThickness = StrokeThickness;

                    ObjectDrawingRequest(drawArrow);
                    break;
                case DrawingMode.Rectangle:
                    Rectangle drawRectangle = DrawRectangle(new Thickness(MousePoint.X, MousePoint.Y, 0, 0));
                    drawRectangle.Fill = Fill;
                    drawRectangle.Stroke = Stroke;
                    drawRectangle.StrokeThickness = StrokeThickness;

                    ObjectDrawingRequest(drawRectangle);
                    break;
                case DrawingMode.Ellipse:
                    Ellipse drawEllipse = DrawEllipse(new Thickness(MousePoint.X, MousePoint.Y, 0, 0));
                    drawEllipse.Fill = Fill;
                    drawEllipse.Stroke = Stroke;
                    drawEllipse.StrokeThickness = StrokeThickness;

                    ObjectDrawingRequest(drawEllipse);
                    break;
            }
        }

        /// <summary>
        /// A release finishes single-step drawings and advances multi-step ones: chained lines,
        /// multi-lines, angles and text.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            switch (DrawingMode)
            {
                case DrawingMode.Line:
                    if (currentDraw == null) break;
                    // In a chain, each release fixes the current segment at the pointer, freezes
                    // its label, and starts the next segment from the same point with a new live
                    // label. All segments keep the first segment's tag.
                    if (specialLine)
                    {
                        Line currentLine    = currentDraw as Line;
                        FixedLine(currentLine, MousePoint);
                        FixedMeasure(DrawingMode);
                        
                        Line newLine        = DrawLine(MousePoint);
                        currentDraw = newLine;
                        newLine.Fill = Fill;
                        newLine.Stroke = Stroke;
                        newLine.StrokeThickness = StrokeThickness;
                        
                        CreateMeasure(DrawingMode, newLine);
                    }
                    // A release after a drag shorter than 3 measured units switches to chain mode
                    // instead of finishing. For example, a press and release without moving leaves
                    // Calcul at 0, so the line stays live and follows the pointer. The flag then
                    // stays on until the chain is completed or cancelled.
                    if (AutomaticMultiLine && Calcul < 3)
                    {
                        specialLine = true;
                    }

                    // Ordinary drag: the end is fixed at the release point, the label is frozen
                    // with the final Calcul, and the drawing completes.
                    if (specialLine == false)
                    {
                        Line finalLine  = currentDraw as Line;
                        FixedLine(finalLine, MousePoint);

                        FixedMeasure(DrawingMode);
                        ObjectDrawedRequest(finalLine);
                    }
                    break;
                case DrawingMode.Arrow:
                    // An arrow completes on the first release after its press. There is no label,
                    // so FixedMeasure is not called.
                    Arrow currentArrow = currentDraw as Arrow;

                    if (currentArrow == null) break;
                    FixedArrow(currentArrow, MousePoint);

                    ObjectDrawedRequest(currentArrow);
                    break;
                // Each release fixes the previous segment, if there is one, at the pointer and
                // starts a new segment there. ObjectDrawingRequest runs for every segment, and all
                // segments share one tag until a right release ends the line.
                case DrawingMode.MultiLine:
                    if (currentDraw != null)
                    {
                        Line lastPositionCurrentLine = currentDraw as Line;
                        FixedLine(lastPositionCurrentLine, MousePoint);
                        FixedMeasure(DrawingMode);
                    }

                    Line multiLine  = DrawLine(MousePoint);
                    currentDraw     = multiLine;
                    multiLine.Fill  = Fill;
                    multiLine.Stroke = Stroke;
                    multiLine.StrokeThickness = StrokeThickness;
                    
                    if (currentDraw != null)
                        ObjectDrawingRequest(multiLine);

                    CreateMeasure(DrawingMode, multiLine);
                    break;
                case DrawingMode.Angle:
                    // Three releases build an angle. The first starts an arm from the click. The
                    // second fixes that arm's end and starts a second arm from the first point,
                    // with a live angle label. The third fixes the second arm and freezes the
                    // label.
                    if (anglePoint.Count == 0)
                    {
                        Line lineAngle1     = DrawLine(MousePoint);
                        lineAngle1.Fill     = Fill;
                        lineAngle1.Stroke   = Stroke;
                        lineAngle1.StrokeThickness = StrokeThickness;
                        anglePoint.Add(MousePoint);

                        ObjectDrawingRequest(lineAngle1);
                    }
                    else if (anglePoint.Count == 1)
                    {
                        anglePoint.Add(MousePoint);
                        Line lineAngle1     = currentDraw as Line;
                        FixedLine(lineAngle1, MousePoint);

                        Line lineAngle2     = DrawLine(anglePoint[0]);
                        currentDraw         = lineAngle2;
                        lineAngle2.Fill     = Fill;
                        lineAngle2.Stroke   = Stroke;
                        lineAngle2.StrokeThickness = StrokeThickness;

                        CreateMeasure(DrawingMode, lineAngle2);
                    }
                    else
                    {
                        Line lineAngle  = currentDraw as Line;
                        FixedLine(lineAngle, MousePoint);
                        FixedMeasure(DrawingMode.Angle);
                        ObjectDrawedRequest(lineAngle);
                    }
                    break;
                case DrawingMode.Rectangle:
                    Rectangle currentRect = currentDraw as Rectangle;
                    if (currentRect == null) break;
                    // The width and height passed in are the pixel values set while dragging.
                    // FixedRectangle turns them into ratios of the current board size.
                    FixedRectangle(currentRect, currentRect.Width, currentRect.Height);

                    ObjectDrawedRequest(currentRect);
                    break;
                case DrawingMode.Ellipse:
                    Ellipse currentEllipse = currentDraw as Ellipse;
                    if (currentEllipse == null) break;

                    currentEllipse.Fill = Fill;
                    currentEllipse.Stroke = Stroke;
                    currentEllipse.StrokeThickness = StrokeThickness;

                    FixedEllipse(currentEllipse, currentEllipse.Width, currentEllipse.Height);

                    ObjectDrawedRequest(currentEllipse);
                    break;
                case DrawingMode.Text:
                    // The first release places an editable text box at the pointer. The next
                    // release replaces it with a text block that carries its text, colours and
                    // tag.
                    if (currentDraw is TextBox)
                    {
                        TextBox currentText = currentDraw as TextBox;

                        TextBlock text = FixedText(currentText);
                        text.Background = currentText.Background;
                        text.Foreground = currentText.Foreground;

                        ObjectDrawedRequest(text);
                    }
                    else
                    {
                        TextBox textBox       = DrawText(new Thickness(MousePoint.X, MousePoint.Y, 0, 0));
                        textBox.Background    = Fill;
                        textBox.Foreground    = Stroke;
                        textBox.AcceptsReturn = true;
                        textBox.TextWrapping  = TextWrapping.Wrap;

                        ObjectDrawingRequest(textBox);
                    }
                    break;
            }
        }

        /// <summary>
        /// A right release completes drawings that left releases keep open: a line chain, the last
        /// segment of a multi-line, or an arrow still in progress. In Line mode it acts only during
        /// a chain, since an ordinary line already finished on the left release.
        /// </summary>
        private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            switch (DrawingMode)
            {
                case DrawingMode.Line:
                    if (specialLine)
                    {
                        Line currentLine    = currentDraw as Line;
                        FixedLine(currentLine, MousePoint);
                        FixedMeasure(DrawingMode);

                        ObjectDrawedRequest(currentLine);
                    }
                    break;
                case DrawingMode.Arrow:
                    Arrow currentArrow  = currentDraw as Arrow;
                    if (currentArrow == null) break;
                    FixedArrow(currentArrow, MousePoint);

                    ObjectDrawedRequest(currentArrow);
                    break;
                case DrawingMode.MultiLine:
                    Line multiLine = currentDraw as Line;
                    if (multiLine == null) break;
                    FixedLine(multiLine, MousePoint);
                    FixedMeasure(DrawingMode);

                    ObjectDrawedRequest(multiLine);
                    break;
            }
        }

        /// <summary>
        /// Rubber-mode eraser: dragging with the left button over any drawn element removes its
        /// whole tag group. For example, touching a line's label also removes the line.
        /// </summary>
        private void OnDrawingMouseMove(object sender, MouseEventArgs e)
        {
            if ((e.LeftButton != MouseButtonState.Pressed) || (DrawingMode != DrawingMode.Rubber)) return;
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) return;

            string deleteIdentifier = element.Tag.ToString();
            RemoveAt(deleteIdentifier);
        }

        /// <summary>
        /// A click in Rubber mode erases in the same way as a drag.
        /// </summary>
        private void OnDrawingMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            if (DrawingMode != DrawingMode.Rubber) return;
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) return;

            string deleteIdentifier = element.Tag.ToString();
            RemoveAt(deleteIdentifier);
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Runs on every mode change and always sets the arrow cursor.
        /// </summary>
        private void ChangeCursor()
        {
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Walks the XAML node stream without building objects. It throws XamlParseException at the
        /// first object whose type is not a drawing shape, a text block, an inline, a Freezable
        /// (such as brushes and transforms) or x:Null. A type that cannot be resolved to a CLR type
        /// is refused as well.
        /// </summary>
        private static void VerifyDrawingXaml(string xaml)
        {
            using (XamlXmlReader xamlReader = new XamlXmlReader(new StringReader(xaml)))
            {
                while (xamlReader.Read())
                {
                    if (xamlReader.NodeType != XamlNodeType.StartObject) continue;

                    Type type = xamlReader.Type == null ? null : xamlReader.Type.UnderlyingType;
                    bool known = type != null &&
                                 (typeof(Line).IsAssignableFrom(type) ||
                                  typeof(Arrow).IsAssignableFrom(type) ||
                                  typeof(Rectangle).IsAssignableFrom(type) ||
                                  typeof(Ellipse).IsAssignableFrom(type) ||
                                  typeof(TextBlock).IsAssignableFrom(type) ||
                                  typeof(System.Windows.Documents.Inline).IsAssignableFrom(type) ||
                                  typeof(Freezable).IsAssignableFrom(type) ||
                                  type == typeof(NullExtension));

                    if (!known)
                        throw new XamlParseException("Unexpected element in drawing file.");
                }
            }
        }

        #endregion

        #region Tools

        /// <summary>
        /// Creates a line whose start is fixed as a ratio of the board size and whose end is bound
        /// to the live mouse position. It tags the line with the current drawing number, adds it
        /// and hooks up the eraser handlers. For example, a start of (200, 150) on an 800 by 600
        /// board becomes parameters 0.25 and 0.25.
        /// </summary>
        private Line DrawLine(Point startPoint)
        {
            Line line           = new Line();

            line.SetBinding(Line.X1Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, startPoint.X)));
            line.SetBinding(Line.Y1Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, startPoint.Y)));
            line.SetBinding(Line.X2Property, GetBindingGrabMouseAlignementValue(Orientation.Horizontal, MousePoint.X));
            line.SetBinding(Line.Y2Property, GetBindingGrabMouseAlignementValue(Orientation.Vertical, MousePoint.Y));

            if (line.Tag == null) SetTag(line);
            Children.Add(line);
            line.MouseMove += OnDrawingMouseMove;
            line.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return line;
        }

        /// <summary>
        /// Variant that fixes both ends as ratios, with no live end.
        /// </summary>
        private Line DrawLine(Point startPoint, Point endPoint)
        {
            Line line           = new Line();

            line.SetBinding(Line.X1Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, startPoint.X)));
            line.SetBinding(Line.Y1Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, startPoint.Y)));
            line.SetBinding(Line.X2Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, endPoint.X)));
            line.SetBinding(Line.Y2Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, endPoint.Y)));

            if (line.Tag == null) SetTag(line);
            Children.Add(line);
            line.MouseMove += OnDrawingMouseMove;
            line.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return line;
        }

        /// <summary>
        /// Replaces the mouse-bound end with a fixed ratio of the release point, so the line stops
        /// tracking the pointer. The start is left alone.
        /// </summary>
        private void FixedLine(Line line, Point endPoint)
        {
            line.SetBinding(Line.X2Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, endPoint.X)));
            line.SetBinding(Line.Y2Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, endPoint.Y)));
        }

        /// <summary>
        /// Same construction as DrawLine, plus the head constants; the end follows the mouse until
        /// FixedArrow runs.
        /// </summary>
        private Arrow DrawArrow(Point startPoint)
        {
            Arrow arrow = new Arrow();

            arrow.HeadHeight = ArrowHeadHeight;
            arrow.HeadWidth = ArrowHeadWidth;

            arrow.SetBinding(Arrow.X1Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, startPoint.X)));
            arrow.SetBinding(Arrow.Y1Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, startPoint.Y)));
            arrow.SetBinding(Arrow.X2Property, GetBindingGrabMouseAlignementValue(Orientation.Horizontal, MousePoint.X));
            arrow.SetBinding(Arrow.Y2Property, GetBindingGrabMouseAlignementValue(Orientation.Vertical, MousePoint.Y));

            if (arrow.Tag == null) SetTag(arrow);
            Children.Add(arrow);
            arrow.MouseMove += OnDrawingMouseMove;
            arrow.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return arrow;
        }

        private Arrow DrawArrow(Point startPoint, Point endPoint)
        {
            Arrow arrow = new Arrow();

            arrow.HeadHeight = ArrowHeadHeight;
            arrow.HeadWidth = ArrowHeadWidth;

            arrow.SetBinding(Arrow.X1Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, startPoint.X)));
            arrow.SetBinding(Arrow.Y1Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, startPoint.Y)));
            arrow.SetBinding(Arrow.X2Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, endPoint.X)));
            arrow.SetBinding(Arrow.Y2Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, endPoint.Y)));

            if (arrow.Tag == null) SetTag(arrow);
            Children.Add(arrow);
            arrow.MouseMove += OnDrawingMouseMove;
            arrow.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return arrow;
        }

        /// <summary>
        /// A null arrow is ignored. Otherwise the end is fixed as a ratio of the release point.
        /// </summary>
        private void FixedArrow(Arrow arrow, Point endPoint)
        {
            if (arrow == null) return;

            arrow.SetBinding(Arrow.X2Property, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, endPoint.X)));
            arrow.SetBinding(Arrow.Y2Property, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, endPoint.Y)));
        }

        /// <summary>
        /// Creates a text box at the board's top-left with a plain zero margin rather than a
        /// binding relative to the board size.
        /// </summary>
        private TextBox DrawText()
        {
            TextBox textBox         = new TextBox {Margin = new Thickness(0)};
            
            if (textBox.Tag == null) SetTag(textBox);
            Children.Add(textBox);
            textBox.Focus();
            textBox.MouseMove += OnDrawingMouseMove;
            textBox.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return textBox;
        }

        /// <summary>
        /// The position is stored as a ratio through the margin binding. Focusing the box lets the
        /// user type straight away.
        /// </summary>
        private TextBox DrawText(Thickness margin)
        {
            TextBox textBox         = new TextBox();
            textBox.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(margin)));

            if (textBox.Tag == null) SetTag(textBox);
            Children.Add(textBox);
            textBox.Focus();
            textBox.MouseMove += OnDrawingMouseMove;
            textBox.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return textBox;
        }

        /// <summary>
        /// Converts a typed text box into a read-only text block in the same place. textBox.Margin
        /// is read as the pixel value its binding produced, and GetRatioMargin turns it back into a
        /// ratio. The block takes over the box's tag, so the group stays the same, and it is added
        /// before the box is removed.
        /// </summary>
        private TextBlock FixedText(TextBox textBox)
        {
            TextBlock text      = new TextBlock();

            text.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(textBox.Margin)));
            text.Background     = textBox.Background;
            text.Foreground     = textBox.Foreground;
            text.TextWrapping   = TextWrapping.Wrap; 
            text.Text           = textBox.Text;
            text.Padding        = new Thickness(5,3,5,3);
            text.Tag            = textBox.Tag;
            
            Children.Add(text);
            Children.Remove(textBox);
            text.MouseMove += OnDrawingMouseMove;
            text.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return text;
        }

        /// <summary>
        /// Creates an empty text block at a pixel position, tagged with the current drawing number.
        /// CreateMeasure uses it for measure labels.
        /// </summary>
        private TextBlock FixedText(Thickness margin)
        {
            TextBlock text = new TextBlock();

            text.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(margin)));
            text.TextWrapping = TextWrapping.Wrap;
            text.Padding = new Thickness(5, 3, 5, 3);

            if (text.Tag == null) SetTag(text);
            Children.Add(text);
            text.MouseMove += OnDrawingMouseMove;
            text.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return text;
        }
        
        /// <summary>
        /// Places a label at the line's start (its X1 and Y1 pixel values) with a faint black
        /// background (alpha 25 out of 255) and the line's stroke as the text colour. Line and
        /// MultiLine labels bind to the live distance, and Angle labels bind to the live angle; in
        /// other modes the text stays empty. The label is kept in measureControl for FixedMeasure.
        /// </summary>
        private TextBlock CreateMeasure(DrawingMode mode, Line line)
        {
            Thickness margin        = new Thickness(line.X1, line.Y1, 0, 0);

            measureControl          = FixedText(margin);
            measureControl.Background = new SolidColorBrush(Color.FromArgb(25, 0, 0, 0));
            measureControl.Foreground = line.Stroke;
            measureControl.SetBinding(VisibilityProperty, bindingVisibility);

            switch (mode)
            {
                case DrawingMode.Line:
                case DrawingMode.MultiLine:

                    measureControl.SetBinding(TextBlock.TextProperty, GetBindingGrabMouseDistance());
                    break;
                case DrawingMode.Angle:
                    
                    measureControl.SetBinding(TextBlock.TextProperty, GetBindingGrabMouseAngle());
                    break;
            }
            measureControl.MouseMove += OnDrawingMouseMove;
            measureControl.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return measureControl;
        }

        /// <summary>
        /// Freezes the current label. A length label gets a fixed binding holding the present
        /// Calcul, so it still follows MeasureRatioTransform. An angle label is frozen by assigning
        /// its text to itself. Setting measureControl to null means each call must follow its own
        /// CreateMeasure.
        /// </summary>
        private void FixedMeasure(DrawingMode mode)
        {
            switch (mode)
            {
                case DrawingMode.Line:
                case DrawingMode.MultiLine:

                    measureControl.SetBinding(TextBlock.TextProperty, GetBindingFixedDistance(Calcul));
                    break;
                case DrawingMode.Angle:
                    
                    // Assigning a local value removes the one-way binding, so the text shown at
                    // this moment is kept.
                    measureControl.Text = measureControl.Text;
                    break;
            }

            if (mode != DrawingMode.Arrow)
                measureControl.SetBinding(VisibilityProperty, bindingVisibility);
            
            measureControl = null;
        }

        /// <summary>
        /// Rectangle at the top-left with a plain zero margin and no size set.
        /// </summary>
        private Rectangle DrawRectangle()
        {
            Rectangle rectangle = new Rectangle { Margin = new Thickness(0) };

            if (rectangle.Tag == null) SetTag(rectangle);
            Children.Add(rectangle);
            rectangle.MouseMove += OnDrawingMouseMove;
            rectangle.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return rectangle;
        }

        /// <summary>
        /// Rectangle whose position is a margin binding relative to the board size. OnMouseMove
        /// sets its size while the pointer is dragged.
        /// </summary>
        private Rectangle DrawRectangle(Thickness margin)
        {
            Rectangle rectangle = new Rectangle();

            rectangle.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(margin)));

            if (rectangle.Tag == null) SetTag(rectangle);
            Children.Add(rectangle);
            rectangle.MouseMove += OnDrawingMouseMove;
            rectangle.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return rectangle;
        }

        /// <summary>
        /// Rectangle at the top-left whose width and height are ratio bindings.
        /// </summary>
        private Rectangle DrawRectangle(double width, double height)
        {
            Rectangle rectangle = new Rectangle { Margin = new Thickness(0) };

            rectangle.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, width)));
            rectangle.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, height)));

            if (rectangle.Tag == null) SetTag(rectangle);
            Children.Add(rectangle);
            rectangle.MouseMove += OnDrawingMouseMove;
            rectangle.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return rectangle;
        }

        /// <summary>
        /// Rectangle with both position and size bound as ratios of the board size.
        /// </summary>
        private Rectangle DrawRectangle(Thickness margin, double width, double height)
        {
            Rectangle rectangle = new Rectangle();

            rectangle.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(margin)));
            rectangle.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, width)));
            rectangle.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, height)));

            if (rectangle.Tag == null) SetTag(rectangle);
            Children.Add(rectangle);
            rectangle.MouseMove += OnDrawingMouseMove;
            rectangle.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return rectangle;
        }

        /// <summary>
        /// Turns pixel width and height into ratio bindings. For example, width 200 on an 800-wide
        /// board becomes parameter 0.25 of a binding on ActualWidth.
        /// </summary>
        private void FixedRectangle(Rectangle rectangle, double width, double height)
        {
            rectangle.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, width)));
            rectangle.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, height)));
        }

        /// <summary>
        /// Ellipse at the top-left with a plain zero margin and no size set.
        /// </summary>
        private Ellipse DrawEllipse()
        {
            Ellipse ellipse = new Ellipse { Margin = new Thickness(0) };

            if (ellipse.Tag == null) SetTag(ellipse);
            Children.Add(ellipse);
            ellipse.MouseMove += OnDrawingMouseMove;
            ellipse.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return ellipse;
        }

        /// <summary>
        /// Ellipse whose position is a margin binding relative to the board size. OnMouseMove sizes
        /// it while the pointer is dragged.
        /// </summary>
        private Ellipse DrawEllipse(Thickness margin)
        {
            Ellipse ellipse = new Ellipse();

            ellipse.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(margin)));

            if (ellipse.Tag == null) SetTag(ellipse);
            Children.Add(ellipse);
            ellipse.MouseMove += OnDrawingMouseMove;
            ellipse.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return ellipse;
        }

        /// <summary>
        /// Ellipse at the top-left whose width and height are ratio bindings.
        /// </summary>
        private Ellipse DrawEllipse(double width, double height)
        {
            Ellipse ellipse = new Ellipse();

            ellipse.Margin = new Thickness(0);
            ellipse.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, width)));
            ellipse.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, height)));

            if (ellipse.Tag == null) SetTag(ellipse);
            Children.Add(ellipse);
            ellipse.MouseMove += OnDrawingMouseMove;
            ellipse.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return ellipse;
        }

        /// <summary>
        /// Ellipse with both position and size bound as ratios of the board size.
        /// </summary>
        private Ellipse DrawEllipse(Thickness margin, double width, double height)
        {
            Ellipse ellipse = new Ellipse();
            ellipse.SetBinding(FrameworkElement.MarginProperty, GetBindingFixedMargin(GetRatioMargin(margin)));
            ellipse.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, width)));
            ellipse.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, height)));

            if (ellipse.Tag == null) SetTag(ellipse);
            Children.Add(ellipse);
            ellipse.MouseMove += OnDrawingMouseMove;
            ellipse.MouseLeftButtonDown += OnDrawingMouseLeftButtonDown;

            return ellipse;
        }

        /// <summary>
        /// Same conversion as FixedRectangle: the pixel size from the drag becomes ratio bindings
        /// on the board's actual size.
        /// </summary>
        private void FixedEllipse(Ellipse ellipse, double width, double height)
        {
            ellipse.SetBinding(FrameworkElement.WidthProperty, GetBindingFixedAlignementValue(Orientation.Horizontal, GetRatioValue(Orientation.Horizontal, width)));
            ellipse.SetBinding(FrameworkElement.HeightProperty, GetBindingFixedAlignementValue(Orientation.Vertical, GetRatioValue(Orientation.Vertical, height)));
        }

        /// <summary>
        /// Builds a tag from a three-letter code for the current mode plus countDraw. For example,
        /// the third drawing (countDraw 2) in MultiLine mode gets "Lin2". Line and MultiLine share
        /// "Lin", which is what Save, Load and the unit callback look for on labels; a mode outside
        /// the switch gets only the number. The builder is kept in the tag field for
        /// ObjectCancelRequest.
        /// </summary>
        private void SetTag(FrameworkElement element)
        {
            tag = new StringBuilder();

            switch (DrawingMode)
            {
                case DrawingMode.Line: tag.Append("Lin");
                    break;
                case DrawingMode.MultiLine: tag.Append("Lin");
                    break;
                case DrawingMode.Rectangle: tag.Append("Rec");
                    break;
                case DrawingMode.Angle: tag.Append("Ang");
                    break;
                case DrawingMode.Ellipse: tag.Append("Ell");
                    break;
                case DrawingMode.Text: tag.Append("Txt");
                    break;
                case DrawingMode.Arrow: tag.Append("Arr");
                    break;
            }
            tag.Append(countDraw);

            element.Tag = tag.ToString();
        }

        /// <summary>
        /// Converts a pixel coordinate into a fraction of the board's current size; for example, y
        /// = 300 on a board 600 high gives 0.5. The board must be laid out, because with a zero
        /// size the division gives infinity or NaN.
        /// </summary>
        private double GetRatioValue(Orientation orientation, double value)
        {
            if (orientation == Orientation.Horizontal)
                return value / ActualWidth;
            else
                return value / ActualHeight;
        }

        /// <summary>
        /// Same conversion applied to both coordinates of a point.
        /// </summary>
        private Point GetRatioPoint(Point point)
        {
            return new Point(point.X / ActualWidth, point.Y / ActualHeight);
        }

        /// <summary>
        /// Keeps only Left and Top, converted to fractions; right and bottom become 0.
        /// </summary>
        private Thickness GetRatioMargin(Thickness margin)
        {
            return new Thickness(margin.Left / ActualWidth, margin.Top / ActualHeight, 0, 0);
        }

        /// <summary>
        /// Point form of the margin conversion above.
        /// </summary>
        private Thickness GetRatioMargin(Point point)
        {
            return new Thickness(point.X / ActualWidth, point.Y / ActualHeight, 0, 0);
        }

        /// <summary>
        /// Binds to ActualWidth or ActualHeight of this board and passes the stored ratio to
        /// ValueAlignementConverter as its parameter, so the target is re-evaluated whenever the
        /// board is resized.
        /// </summary>
        private BindingBase GetBindingFixedAlignementValue(Orientation orientation, double value)
        {
            Binding binding = new Binding
                                  {
                                      Source = this,
                                      Converter = new ValueAlignementConverter(),
                                      Path = (orientation == Orientation.Horizontal) ? new PropertyPath("ActualWidth") : new PropertyPath("ActualHeight"),
                                      ConverterParameter = value
                                  };
            return binding;
        }

        /// <summary>
        /// Binds to the live mouse coordinate rather than a stored value. The target updates on
        /// every MousePoint change until a Fixed* helper replaces the binding.
        /// </summary>
        private BindingBase GetBindingGrabMouseAlignementValue(Orientation orientation, double value)
        {
            Binding binding = new Binding
            {
                Source = this,
                Path = (orientation == Orientation.Horizontal) ? new PropertyPath("MousePoint.X") : new PropertyPath("MousePoint.Y")
            };
            return binding;
        }

        /// <summary>
        /// Point form of the margin binding below.
        /// </summary>
        private BindingBase GetBindingFixedMargin(Point point)
        {
            Thickness margin = new Thickness(point.X, point.Y, 0, 0);
            return GetBindingFixedMargin(margin);
        }

        /// <summary>
        /// Two-source binding on ActualWidth and ActualHeight, with the ratio margin as the
        /// parameter of MarginAlignementConverter. Right and bottom are forced to 0, so only Left
        /// and Top position the element.
        /// </summary>
        private BindingBase GetBindingFixedMargin(Thickness margin)
        {
            margin = new Thickness(margin.Left, margin.Top, 0, 0);
            MultiBinding multiBinding = new MultiBinding() { ConverterParameter = margin};
            Binding binding = new Binding {Path = new PropertyPath("ActualWidth"), Source = this};
            multiBinding.Bindings.Add(binding);
            Binding binding2 = new Binding {Path = new PropertyPath("ActualHeight"), Source = this};
            multiBinding.Bindings.Add(binding2);
            multiBinding.Converter = new MarginAlignementConverter();
            return multiBinding;
        }

        /// <summary>
        /// Live length label: MeasureConverter receives MeasureRatioTransform and Calcul and
        /// updates when either changes. The unit text is read from MeasureStringFormat once, at
        /// creation, which is why a change of units rebuilds these bindings.
        /// </summary>
        private BindingBase GetBindingGrabMouseDistance()
        {
            // The units go into a custom numeric format. "#.00" gives two decimals and drops a
            // leading zero, so a value of 0.5 shows as ".50 px". Unit characters that carry format
            // meaning, such as % or 0, are interpreted rather than printed.
            MultiBinding multiBinding = new MultiBinding
            { StringFormat = "{0:#.00 " + MeasureStringFormat + "}" };
            Binding binding = new Binding {Path = new PropertyPath("MeasureRatioTransform"), Source = this};
            multiBinding.Bindings.Add(binding);
            Binding binding2 = new Binding {Path = new PropertyPath("Calcul"), Source = this};
            multiBinding.Bindings.Add(binding2);
            multiBinding.Converter = new MeasureConverter();
            return multiBinding;
        }

        /// <summary>
        /// Fixed length label: the measured length travels as ConverterParameter, which Save, Load
        /// and the unit callback read back. Only MeasureRatioTransform remains a live source.
        /// </summary>
        private BindingBase GetBindingFixedDistance(double measure)
        {
            MultiBinding multiBinding = new MultiBinding { ConverterParameter = measure, StringFormat = "{0:#.00 " + MeasureStringFormat + "}" };
            Binding binding = new Binding {Path = new PropertyPath("MeasureRatioTransform"), Source = this};
            multiBinding.Bindings.Add(binding);
            multiBinding.Converter = new MeasureConverter();
            return multiBinding;
        }

        /// <summary>
        /// Same as the overload above, but with the unit text supplied by the caller instead of
        /// read from MeasureStringFormat.
        /// </summary>
        private BindingBase GetBindingFixedDistance(double measure, string stringFormat)
        {
            MultiBinding multiBinding = new MultiBinding { ConverterParameter = measure, StringFormat = "{0:#.00 " + stringFormat + "}" };
            Binding binding = new Binding { Path = new PropertyPath("MeasureRatioTransform"), Source = this };
            multiBinding.Bindings.Add(binding);
            multiBinding.Converter = new MeasureConverter();
            return multiBinding;
        }

        /// <summary>
        /// Live angle label bound directly to Calcul with no converter, shown with two decimals and
        /// a degree sign.
        /// </summary>
        private BindingBase GetBindingGrabMouseAngle()
        {
            Binding binding          = new Binding
                                            {
                                                StringFormat = "{0:#.00 °}",
                                                Source = this,
                                                Path = new PropertyPath("Calcul")
                                            };
            return binding;
        }

        #endregion
    }
}
