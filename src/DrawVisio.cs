using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Visio;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Debug = System.Diagnostics.Debug;
using System.Drawing;
using Application = Microsoft.Office.Interop.Visio.Application;
using Window = Microsoft.Office.Interop.Visio.Window;
using System.Windows.Forms;

namespace ExcelAddIn_Visio
{
    class DrawVisio
    {
        IList<Box> boxes;

        public void AutomateVisio()
        {
            
        }

        public IList<Box> Boxes
        {
            get { return boxes; }
            set { boxes = value; }
        }
        public string GenerateDiagram()
        {
            Application visioApp = (Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021A20-0000-0000-C000-000000000046")));

            visioApp.Visible = true;
            Document visioDoc;
            Page visioPage;
            visioDoc = visioApp.Documents.Add("");
            visioPage = visioApp.Documents[1].Pages.Add();
            // Only boxes without a parent count as top-level, taken in DisplayOrder.
            var parentBoxes =  from x in boxes
                              where (x.Parent == null)
                              orderby x.DisplayOrder
                              select x;

            List<Box> parentBoxList = parentBoxes.ToList();

            // Page width is split evenly across the top-level boxes, plus one unit. For example, a
            // width of 8.5 with 2 top-level boxes gives 8.5 / 2 + 1 = 5.25.
            double xPosition = (visioPage.PageSheet.CellsU["PageWidth"].ResultIU / (parentBoxList.Count)) +1;

            Console.WriteLine("xPosition");

            // DrawRectangle takes two opposite corners (x1, y1, x2, y2) in page units, so this box
            // spans x 3 to 6 and y 9 to 10.
            Shape s1 = visioPage.DrawRectangle(3, 10, 6, 9);
            s1.Text = "Sum of sequencenum";


            Shape s2 = visioPage.DrawRectangle(3, 8, 6, 7);
            s2.Text = "Sum of v12dno";

            // The line runs at x 4.5, the middle of both boxes, from the bottom edge of s1 (y 9)
            // to the top edge of s2 (y 8).
            Shape s3 = visioPage.DrawLine(4.5, 9, 4.5, 8);

            visioPage.Layout();

            string fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Sample1.vsd";
            visioDoc.SaveAs(fileName);

            if (s1 != null)
            {
                // Releasing the COM reference lets the interop wrapper let go of the Visio object
                // without waiting for garbage collection.
                Marshal.FinalReleaseComObject(s1);
                s1 = null;
            }

            return fileName;
        }

        ///// <summary>
        ///// Drawing boxes template on the fly, works only with single parent at each level
        ///// </summary>
        private void drawBox(Document doc, Page page, Box parentBox, double xPosition, Shape shape)
        {
            //Get the height of the page
            double visioYCoordinate = page.PageSheet.CellsU["PageHeight"].ResultIU - 1;
            //Get children level List
            List<Box> childrenBoxList = boxes.Where(x => x.Parent != null && x.Parent.Id == parentBox.Id)
                                              .OrderBy(x => x.DisplayOrder)
                                              .ToList();

            foreach (Box box in childrenBoxList)
            {
                // The offset is added before each drop, so the first child lands 1.5 right of the
                // given xPosition and each later sibling a further 1.5.
                xPosition += 1.5;
                //Get the shape template
                Master master = doc.Masters[box.Type.ToString()];

                //Write the shape on coordinate  (xPosition, height - LevelOfTheHirarchy)
                page.Drop(master, xPosition, visioYCoordinate - (box.LevelNumber));
            }
        }

        ///// <summary>
        ///// Create a connector between two shape on same page
        ///// </summary>
        private void connectWithDynamicGlueAndConnector(Shape shapeFrom, Shape shapeTo)
        {
            //Add dynamic connector into the same page will be used to joind two shape
            Shape connectorShape = dropMasterOnPage(shapeFrom.ContainingPage, "Dynamic Connector", "Basic Flowchart Shapes (US units).vss", 0, 0);

            //Make the dynamic connector belt with the start place of the first shape
            Cell FromCell = connectorShape.Cells["BeginX"];
            // Gluing to PinX attaches the connector end to the shape's center, so the dynamic
            // connector routes itself between the two shapes.
            FromCell.GlueTo(shapeFrom.Cells["PinX"]);
            //Make the dynamic connector belt with the end place of the second shape
            Cell ToCell = connectorShape.Cells["EndX"];
            ToCell.GlueTo(shapeTo.Cells["PinX"]);
        }

        ///// <summary>
        ///// insert master into the place and return it
        ///// </summary>
        private Shape dropMasterOnPage(Page dropOnPage, string masterNameU, string stencilName, double pinX, double pinY)
        {
            Shape shape = null;
            //Get document
            Documents documents = dropOnPage.Application.Documents;

            //Geting the "Basic shapes" stencil file.
            Document stencil = Utilities_old.GetStencil(documents, stencilName);

            //Geting the "Rectangle" master from the "Basic Shapes" stencil.
            Master master = Utilities_old.GetMasterItem(stencil, masterNameU);

            //Dropping master as shape on page.
            shape = dropOnPage.Drop(master, pinX, pinY);

            return shape;

        }


        public void GenerateDiagramDemo(string annotation)
        {
            Application visioApp = (Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021A20-0000-0000-C000-000000000046")));

            visioApp.Visible = true;
            // The callout stencil is opened hidden, so only the new drawing window is shown while
            // its masters stay usable.
            var doc = visioApp.Documents.OpenEx(
         visioApp.GetBuiltInStencilFile(VisBuiltInStencilTypes.visBuiltInStencilCallouts,
           VisMeasurementSystem.visMSDefault),
         (short)VisOpenSaveArgs.visOpenHidden);
            Master callout = doc.Masters["Bend callout"];

            Document drawing = visioApp.Documents.Add("");
            Page pageTotal = drawing.Pages.Add();


            Shape s1 = pageTotal.DrawRectangle(3, 10, 6, 9);
            s1.Text = "Ave of Ratio SWO/RI";


            Shape s2 = pageTotal.DrawRectangle(3, 8, 6, 7);
            s2.Text = "Stdev of Ratio SWO/RI";

            Shape s3 = pageTotal.DrawLine(4.5, 9, 4.5, 8);

            Shape s4 = pageTotal.DrawRectangle(3, 6, 6, 5);
            s4.Text = "Stdev.p of Ratio SWO/RI";

            Shape s5 = pageTotal.DrawLine(4.5, 7, 4.5, 6);

            // The callout is dropped at x 7, to the right of the boxes, level with the second box.
            Shape shapeCalloutBend = pageTotal.Drop(callout, 7, 8);
            shapeCalloutBend.Text = annotation;
            // SwapEnds reverses the begin and end points of the callout.
            shapeCalloutBend.SwapEnds();
            pageTotal.Layout();




            if (s1 != null)
            {
                Marshal.FinalReleaseComObject(s1);
                s1 = null;
            }
            if (s2 != null)
            {
                Marshal.FinalReleaseComObject(s2);
                s2 = null;
            }
            if (s4 != null)
            {
                Marshal.FinalReleaseComObject(s4);
                s4 = null;
            }


        }

        public void GenerateDiagramStencil()
        {
            Application visioApp = (Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021A20-0000-0000-C000-000000000046")));
            //Used page, in a new drawing: a new Visio instance has no document yet
            Page visioPage = visioApp.Documents.Add("").Pages.Add();

            try
            {
                //visibility is a part of it. never visible
                Document BASFLOStencil = visioApp.Documents.OpenEx("C:\\Program Files (x86)\\Microsoft Office\\Office14\\Visio Content\\1033\\BASFLO_M.VSS", (short)Microsoft.Office.Interop.Visio.VisOpenSaveArgs.visOpenHidden);

                //Master(s) which we will use later to drop on the visiopage
                Master Start = BASFLOStencil.Masters["Start/End"];
                Master Act = BASFLOStencil.Masters["Process"];
                Master Dec = BASFLOStencil.Masters["Decision"];
                Master Link = BASFLOStencil.Masters["Dynamic connector"];



                Shape startShape = visioPage.Drop(Start, 1, 5);
                startShape.Text = "Start";
                //AutoConnect
                Shape step1 = visioPage.DropConnected(Act, startShape, VisAutoConnectDir.visAutoConnectDirRight, Link);
                step1.Text = "Step 1";
                Shape choice = visioPage.DropConnected(Dec, step1, VisAutoConnectDir.visAutoConnectDirRight, Link);
                choice.Text = "Choice";
                Shape step2 = visioPage.DropConnected(Act, choice, VisAutoConnectDir.visAutoConnectDirRight, Link);
                step2.Text = "Step 2";
                // This drops a second shape off the same decision, so Choice ends up with two
                // outgoing connectors: right to Step 2 and down to Step 3.
                Shape step3 = visioPage.DropConnected(Act, choice, VisAutoConnectDir.visAutoConnectDirDown, Link);
                step3.Text = "Step 3";
                // End is dropped with the Start/End master, so both terminals share one shape
                // style.
                Shape endShape = visioPage.DropConnected(Start, step2, VisAutoConnectDir.visAutoConnectDirRight, Link);
                endShape.Text = "End";

                // Direction none joins Step 3 to Step 2 with a connector without moving either
                // shape.
                step3.AutoConnect(step2, VisAutoConnectDir.visAutoConnectDirNone, Link);
                // GluedShapes with the incoming 1D flag and Choice as the other shape returns the
                // ids of connectors running from Choice into Step 2. Element 0 is the first such
                // connector, and it is labelled as the yes branch.
                int yesConnectorId = (int)step2.GluedShapes(VisGluedShapesFlags.visGluedShapesIncoming1D, "", choice).GetValue(0);
                visioPage.Shapes.ItemFromID[yesConnectorId].Text = "Yes";
                // This is the same lookup for Step 3, whose connector from Choice was dropped
                // downward, so that connector becomes the no branch.
                int noConnectorId = (int)step3.GluedShapes(VisGluedShapesFlags.visGluedShapesIncoming1D, "", choice).GetValue(0);
                visioPage.Shapes.ItemFromID[noConnectorId].Text = "No";

                // The stencil is closed only after all drops and connections that use its masters
                // are done.
                BASFLOStencil.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                // A bare throw rethrows with the original stack trace after the message is logged.
                throw;
            }
            finally
            {
                // The instance was never made visible, so it is quit whether or not the drawing
                // was made.
                visioApp.Quit();
            }



        }
    }
}
