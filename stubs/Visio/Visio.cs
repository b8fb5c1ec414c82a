// Stand-in for Visio's object model (Microsoft.Office.Interop.Visio): plain in-memory documents, pages,
// shapes and masters with only the members DrawVisio and Utilities_old call. Nothing starts Visio and
// nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Visio
{
    /// <summary>
    /// Keeps Visio documents, pages, shapes, masters and cells as in-memory lists and dictionaries;
    /// nothing is drawn or saved.
    /// </summary>
    public enum VisBuiltInStencilTypes { visBuiltInStencilCallouts = 2 }
    public enum VisMeasurementSystem { visMSDefault = 0 }
    public enum VisOpenSaveArgs { visOpenHidden = 64 }
    public enum VisAutoConnectDir { visAutoConnectDirNone = 0, visAutoConnectDirRight = 4, visAutoConnectDirDown = 2 }
    public enum VisGluedShapesFlags { visGluedShapesIncoming1D = 3 }

    public class Application
    {
        public Application() { Documents = new Documents(this); }
        public bool Visible { get; set; }
        public Documents Documents { get; }
        public void Quit() { Documents.Clear(); }
        /// <summary>
        /// Gives the enum name plus ".vssx", not the full path to a stencil file that Visio
        /// returns.
        /// </summary>
        public string GetBuiltInStencilFile(VisBuiltInStencilTypes StencilType, VisMeasurementSystem MeasurementSystem) => StencilType + ".vssx";
    }

    public class Documents : IEnumerable
    {
        private readonly List<Document> list = new List<Document>();
        private readonly Application app;
        internal Documents(Application app) { this.app = app; }

        /// <summary>
        /// An unknown document name gives null here, where Visio raises an error.
        /// </summary>
        public Document this[object index] => index is string name ? list.Find(d => d.Name == name) : list[Convert.ToInt32(index) - 1];
        public Document Add(string FileName) => OpenEx(FileName, 0);

        public Document OpenEx(string FileName, short Flags)
        {
            Document doc = new Document(app, FileName);
            list.Add(doc);
            return doc;
        }

        internal void Clear() => list.Clear();
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class Document
    {
        internal Document(Application app, string name) { Name = name; Pages = new Pages(app); }
        public string Name { get; }
        public Pages Pages { get; }
        public Masters Masters { get; } = new Masters();
        public void Close() { }
        /// <summary>Nothing is drawn here, so there is no drawing to write.</summary>
        public void SaveAs(string FileName) { }
    }

    public class Masters
    {
        private readonly Dictionary<string, Master> masters = new Dictionary<string, Master>();

        /// <summary>
        /// Any name yields a master, created on first use; Visio raises an error for a master the
        /// document lacks.
        /// </summary>
        public Master this[object index]
        {
            get
            {
                string name = Convert.ToString(index);
                if (!masters.TryGetValue(name, out Master m))
                    masters[name] = m = new Master { Name = name };
                return m;
            }
        }
    }

    public class Window
    {
    }

    public class Master
    {
        public string Name { get; set; }
    }

    public class Pages
    {
        private readonly Application app;
        private readonly List<Page> list = new List<Page>();
        internal Pages(Application app) { this.app = app; }

        public Page Add()
        {
            Page page = new Page(app);
            list.Add(page);
            return page;
        }
    }

    public class Page
    {
        internal Page(Application app)
        {
            Application = app;
            PageSheet = new Shape(this);
            PageSheet.CellsU["PageWidth"].ResultIU = 8.5;
            PageSheet.CellsU["PageHeight"].ResultIU = 11;
        }

        public Application Application { get; }
        public Shape PageSheet { get; }
        public Shapes Shapes { get; } = new Shapes();

        /// <summary>
        /// Coordinates are ignored here, in DrawLine and in Drop: the shape only gets the next ID
        /// and is not placed as Visio places it.
        /// </summary>
        public Shape DrawRectangle(double x1, double y1, double x2, double y2) => Shapes.Add(new Shape(this));
        public Shape DrawLine(double x1, double y1, double x2, double y2) => Shapes.Add(new Shape(this));
        public void Layout() { }
        public Shape Drop(object ObjectToDrop, double xPos, double yPos) => Shapes.Add(new Shape(this));

        public Shape DropConnected(object ObjectToDrop, Shape TargetShape, VisAutoConnectDir PlacementDir, object Connector = null)
        {
            Shape shape = Drop(ObjectToDrop, 0, 0);
            TargetShape.AutoConnect(shape, PlacementDir, Connector);
            return shape;
        }
    }

    public class Shapes
    {
        private readonly List<Shape> list = new List<Shape>();
        public Shapes() { ItemFromID = new ShapeIndexer(list); }
        public ShapeIndexer ItemFromID { get; }

        internal Shape Add(Shape shape)
        {
            list.Add(shape);
            shape.ID = list.Count;
            return shape;
        }
    }

    public class ShapeIndexer
    {
        private readonly List<Shape> list;
        internal ShapeIndexer(List<Shape> list) { this.list = list; }
        public Shape this[int ID] => list.Find(s => s.ID == ID);
    }

    public class Shape
    {
        private readonly List<Shape> connectors = new List<Shape>();
        internal Shape(Page page)
        {
            ContainingPage = page;
            Cells = new CellIndexer();
        }

        public int ID { get; internal set; }
        public string Text { get; set; }
        public Page ContainingPage { get; }
        public CellIndexer Cells { get; }
        public CellIndexer CellsU => Cells;

        public void SwapEnds() { }

        public void AutoConnect(Shape ToShape, VisAutoConnectDir PlacementDir, object Connector = null)
        {
            Shape connector = ContainingPage.Shapes.Add(new Shape(ContainingPage));
            ToShape.connectors.Add(connector);
        }

        public Array GluedShapes(VisGluedShapesFlags Flags, string CategoryFilter, Shape pOtherConnectedShape = null)
        {
            int[] ids = connectors.ConvertAll(c => c.ID).ToArray();
            return ids;
        }
    }

    public class CellIndexer
    {
        private readonly Dictionary<string, Cell> cells = new Dictionary<string, Cell>();

        /// <summary>
        /// Any name yields a cell, created at 0; Visio raises an error for a cell that does not
        /// exist.
        /// </summary>
        public Cell this[string name]
        {
            get
            {
                if (!cells.TryGetValue(name, out Cell c))
                    cells[name] = c = new Cell();
                return c;
            }
        }
    }

    public class Cell
    {
        public double ResultIU { get; set; }
        public Cell GluedTo { get; private set; }
        public void GlueTo(Cell CellObject) { GluedTo = CellObject; }
    }
}
