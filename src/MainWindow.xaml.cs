/*
 * Shows an aircraft's position on a map control and refreshes it every 200 ms from binary buffers,
 * which are filled either from named memory-mapped files or over TCP. On each timer tick the
 * buffers are refreshed first. In mapped-file mode they are read synchronously; in network mode a
 * four-stage request cycle runs, and its replies arrive on a background callback and are copied in
 * on the UI thread. The tick then redraws: ReadMyPlane clears the shared PlaneLayer and adds the
 * own-aircraft icon, and AI aircraft, boats and a route line follow when their flags are on.
 * Checkbox and combo handlers only change integer flags that later ticks read, and layout, flags
 * and network settings are loaded from application settings at start and saved on close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using Microsoft.Maps.MapControl.WPF;
using Microsoft.Win32;

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.IO.MemoryMappedFiles;
using System.Windows.Threading;


namespace FSX2BMAP
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drives every refresh. It is created and started at the end of the constructor with a 200
        /// ms interval, so the map redraws about five times a second.
        /// </summary>
        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// ReadPlan_9 runs only when this equals 9; the constructor sets it to 0.
        /// </summary>
        int SelectFS;
        /// <summary>
        /// ShowPlan, ShowAI_Plane, ShowAI_Ship, NoseUp and FixCenter hold 1 for on and anything
        /// else for off. They are compared with 1 on each drawing tick, so a checkbox change takes
        /// effect on the next tick. ShowPlan starts at 0 and is not saved on close.
        /// </summary>
        int ShowPlan;
        int ShowAI_Plane;
        int ShowAI_Ship;
        int NoseUp;
        int FixCenter;
        /// <summary>
        /// Index of comboBox2. A value of 0 selects the memory-mapped-file source and disables the
        /// network buttons; any other value allows the TCP cycle.
        /// </summary>
        int iNetwork;
        string AppPath;
        /// <summary>
        /// Own altitude from the latest ReadMyPlane. SetAIPlane uses it to label AI aircraft
        /// relative to the own aircraft.
        /// </summary>
        double MyAlt;
        /// <summary>
        /// Raw buffers, each replaced whole by AnalizeData or by an *_MMF reader and parsed on
        /// every drawing tick: bdata for the own aircraft, bAIdata for AI aircraft, bAIBdata for
        /// boats and bPLNdata for route points. A source that fails leaves the previous bytes in
        /// place, so the map keeps showing the last data.
        /// </summary>
        byte[] bdata;
        byte[] bAIdata;
        byte[] bAIBdata;
        byte[] bPLNdata;
        /// <summary>
        /// One polyline, reused both for the route read from a file and for the route in bPLNdata.
        /// DrawPlanline removes it and adds it back.
        /// </summary>
        MapPolyline Planline = new MapPolyline();
        /// <summary>
        /// Holds every icon and label on the map. It is cleared at the start of ReadMyPlane and
        /// refilled on each tick.
        /// </summary>
        MapLayer PlaneLayer = new MapLayer();
        public string ipaddress;
        public int port;
        /// <summary>
        /// Equals 1 while the TCP request cycle runs. button2 sets it; a failed connect, comboBox2
        /// index 0 or button2 clears it.
        /// </summary>
        public int iConnect;
        /// <summary>
        /// Request state of the current stage: 0 means the stage may send, 1 means a reply is being
        /// read, and 2 means the reply is stored and the tick may move to the next stage.
        /// </summary>
        public int iWait;
        /// <summary>
        /// Current stage of the cycle, from 1 to 4: own aircraft, AI aircraft, boats, route. The
        /// same number is sent to the server as the command.
        /// </summary>
        public int iDataNum;
        public int iFlagBuf;

       
        public MainWindow()
        {
            InitializeComponent();
            
            // Window geometry and checkbox states come from settings. The checkboxes are set in
            // code here, which does not raise their Click handlers, so each flag is also read into
            // its field directly.
            MapWindow.Width = Properties.Settings.Default.WindowWidth;
            MapWindow.Height = Properties.Settings.Default.WindowHeight;
            MapWindow.Top = Properties.Settings.Default.WindowTop;
            MapWindow.Left = Properties.Settings.Default.WindowLeft;
            MapWindow.Topmost = Properties.Settings.Default.TopMost;
            MapWindow.checkBox2.IsChecked = MapWindow.Topmost;

            ShowAI_Plane = Properties.Settings.Default.ShowAI_Plane;
            if (ShowAI_Plane == 1)
            {
                MapWindow.checkBox3.IsChecked = true;
            }

            ShowAI_Ship = Properties.Settings.Default.ShowAI_Ship;
            if (ShowAI_Ship == 1)
            {
                MapWindow.checkBox5.IsChecked = true;
            }

            FixCenter = Properties.Settings.Default.FixCenter;
            if (FixCenter == 1)
            {
                MapWindow.checkBox6.IsChecked = true;
            }

            NoseUp = Properties.Settings.Default.NoseUp;
            if (NoseUp == 1)
            {
                MapWindow.checkBox4.IsChecked = true;
            }

            // Keeps the map's current center and applies the saved zoom level.
            Location aloc = myMap.Center;
            double azoom = Properties.Settings.Default.ZoomLevel;

            //回転したいときはAerialModeのbool isRotatedをtrueにする
            myMap.Mode = new AerialMode(true);

            myMap.SetView(aloc, azoom);

            // The layer is added once here; later ticks only replace its children.
            myMap.Children.Add(PlaneLayer);


            SelectFS = 0;
            ShowPlan = 0;

            //exeファイルのあるディレクトリ
            AppPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Environment.GetCommandLineArgs()[0]));

            //ネットワーク設定
            iNetwork = Properties.Settings.Default.Network;
            // When iNetwork is 0, both network buttons stay disabled until comboBox2 selects
            // another index.
            comboBox2.SelectedIndex = iNetwork;
            if (iNetwork == 0)//Network OFF
            {
                button1.IsEnabled = false;
                button2.IsEnabled = false;
            }

            ipaddress = Properties.Settings.Default.ipaddress;
            port = Properties.Settings.Default.port;

            // The network cycle is stopped at start. The user must press button2 to begin, and the
            // cycle then starts at stage 1 with no request pending.
            iConnect = 0;
            iWait = 0;
            iDataNum = 1;


            this.dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
            this.dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            this.dispatcherTimer.Tick += new EventHandler(this.dispatcherTimer_Tick);
            this.dispatcherTimer.Start();
        }
        

        /// <summary>
        /// Rebuilds the whole own-aircraft overlay from bdata on every tick. bdata holds six
        /// doubles in order: altitude, latitude, longitude, heading, bank and pitch. With fewer
        /// than 48 bytes the layer is only cleared.
        /// </summary>
        private void ReadMyPlane()
        {
            // Clearing here also removes last tick's AI aircraft and boats. Every other drawing
            // call must therefore run after this one within the same tick.
            PlaneLayer.Children.Clear();
            if (bdata == null || bdata.Length < 6 * sizeof(double))
            {
                return;
            }

            double Alt = BitConverter.ToDouble(bdata, 0 * sizeof(double));
            double Lat = BitConverter.ToDouble(bdata, 1 * sizeof(double));
            double Lon = BitConverter.ToDouble(bdata, 2 * sizeof(double));
            double Head = BitConverter.ToDouble(bdata, 3 * sizeof(double));
            double BankDeg = BitConverter.ToDouble(bdata, 4 * sizeof(double));
            double PitchDeg = BitConverter.ToDouble(bdata, 5 * sizeof(double));
            string myPath;

            Image im1 = new Image();
            BitmapImage bmp1 = new BitmapImage();

            //my plane のイメージ表示
            myPath = AppPath + "/Image/MyPlane.png";
            // The icon is decoded from disk on every call. DecodePixelHeight 128 limits the
            // decoded size, and Height 40 sets the size shown on the map.
            bmp1.BeginInit();
            bmp1.UriSource = new Uri(myPath);
            bmp1.DecodePixelHeight = 128;
            bmp1.EndInit();
            im1.Name = "MyPlane";
            im1.Height = 40;
            im1.Source = bmp1;
            im1.Opacity = 0.8;
            im1.Stretch = System.Windows.Media.Stretch.Uniform;
            Location aloc = new Location();
            double azoom = myMap.ZoomLevel;

            aloc.Longitude = Lon; aloc.Latitude = Lat;

            MyAlt = Alt;

            
            // In nose-up mode the map heading is set to 360 - Head (Head 90 gives 270), and the
            // icon is left unrotated so it points up. In north-up mode the map heading is 0 and
            // the icon turns clockwise by Head, so Head 90 points it east.
            if (NoseUp == 1)//機首方向上固定マップ表示
            {
                myMap.Heading = 360 - Head;
            }
            else
            {
                myMap.Heading = 0;

                // Takes the matrix of the new Image's render transform, rotates it about the
                // center set on the next line and assigns it back as a new MatrixTransform.
                Matrix rotMatrix = ((MatrixTransform)im1.RenderTransform).Matrix;

                im1.RenderTransformOrigin = new Point(0.5, 0.5);
                rotMatrix.Rotate(Head + myMap.Heading);
                im1.RenderTransform = new MatrixTransform(rotMatrix);
            }
            
            // Recentres the map on the aircraft at the current zoom. Zoom changes by the user are
            // kept, but any panning is undone on each tick.
            if (FixCenter == 1)//自機位置中心にマップ表示
            {
                myMap.SetView(aloc, azoom);
            }

            //自機アイコンを描画
            PositionOrigin OriCenter = new PositionOrigin();
            PositionOrigin OriCenterTop = new PositionOrigin();

            OriCenter = PositionOrigin.Center;
            // PositionOrigin.Center is (0.5, 0.5). Moving Y to -0.5 places the label's top half
            // its own height below the point, under the icon. The leading newline in the text
            // pushes it down one more line.
            OriCenterTop.X = OriCenter.X;
            OriCenterTop.Y = OriCenter.Y - 1;

            
            //高度表示
            TextBlock textBlk = new TextBlock();
            textBlk.FontSize = 14;
            textBlk.FontWeight = FontWeights.Bold;
            textBlk.Foreground = new SolidColorBrush(Colors.Red);
            // Math.Floor drops the fraction, so 3456.9 is shown as 3456.
            textBlk.Text = "\nALT: " + Math.Floor(Alt) + " feet";

            PlaneLayer.AddChild(im1, aloc, OriCenter);
            PlaneLayer.AddChild(textBlk, aloc, OriCenterTop);
        }

        /// <summary>
        /// Runs on the UI thread. In network mode it advances the request cycle by at most one
        /// stage and then redraws from whatever the buffers hold. In mapped-file mode it reads and
        /// redraws synchronously. With the network selected but not connected, nothing is read or
        /// drawn, and the map keeps its last state.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (iConnect == 1)
            {
                // A stage sends once while iWait is 0 and moves on only when a later check finds
                // iWait at 2. A stage whose display is off is skipped in one tick without a
                // request. With all four stages on and each reply arriving between ticks, one
                // cycle takes eight ticks, about 1.6 s.
                switch (iDataNum)
                {
                    //自機データ
                    case 1:
                        if (iWait == 0)
                        {
                            ClientStart(iDataNum);
                        }
                        if (iWait == 2)
                        {
                            iWait = 0;
                            iDataNum = iDataNum + 1;
                        }
                        break;
                    //AI_Plane表示
                    case 2:
                        if (ShowAI_Plane == 1)
                        {
                            if (iWait == 0)
                            {
                                ClientStart(iDataNum);
                            }
                            if (iWait == 2)
                            {
                                iWait = 0;
                                iDataNum = iDataNum + 1;
                            }
                        }
                        else
                        {
                            iDataNum = iDataNum + 1;
                        }
                        break;
                    //AI_Boat表示
                    case 3:
                        if (ShowAI_Ship == 1)
                        {
                            if (iWait == 0)
                            {
                                ClientStart(iDataNum);
                            }
                            if (iWait == 2)
                            {
                                iWait = 0;
                                iDataNum = iDataNum + 1;
                            }
                        }
                        else
                        {
                            iDataNum = iDataNum + 1;
                        }
                        break;
                    //Plan_9表示
                    case 4:
                        if (ShowPlan == 1)
                        {
                            if (iWait == 0)
                            {
                                ClientStart(iDataNum);
                            }
                            if (iWait == 2)
                            {
                                iWait = 0;
                                iDataNum = iDataNum + 1;
                            }
                        }
                        else
                        {
                            iDataNum = iDataNum + 1;
                        }
                        break;
                }

                // Stage 4 reaches 5 when it completes or is skipped; this wraps it back to the
                // own-aircraft stage in the same tick.
                if (iDataNum == 5)
                {
                    iDataNum = 1;
                }
                
                // ReadMyPlane runs before the AI aircraft and boat readers because it clears the
                // layer and sets MyAlt.
                ReadMyPlane();

                if (ShowAI_Plane == 1)
                {
                    ReadAIPlane();
                }
                if (ShowAI_Ship == 1)
                {
                    ReadAIBoat();
                }

                if (ShowPlan == 1)
                {
                    // Both branches call ReadFLTPlan on every tick while the plan is shown.
                    ReadFLTPlan();
                }
            }
            else if(iNetwork == 0)
            {
                // In mapped-file mode the own aircraft is read on every tick; the other mappings
                // are read only while their display is on.
                Readdata_MMF();
                
                ReadMyPlane();

                if (ShowAI_Plane == 1)
                {
                    ReadAI_MMF();
                    ReadAIPlane();
                }
                if (ShowAI_Ship == 1)
                {
                    ReadAIB_MMF();
                    ReadAIBoat();
                }
                if (ShowPlan == 1)
                {
                    ReadPLN_MMF();
                    ReadFLTPlan();
                }
            }
        }

        /// <summary>
        /// Any index other than 0 to 2 leaves the current map mode unchanged.
        /// </summary>
        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (comboBox1.SelectedIndex)
            {
                case 0: //Road
                    myMap.Mode = new RoadMode();
                    break;
                case 1: //Aerial
                    myMap.Mode = new AerialMode();
                    break;
                case 2: //AerialWithLabels
                    myMap.Mode = new AerialMode(true); //回転可能　マップの回転はmyMap.Heading
                    break;
            }
        }

        /// <summary>
        /// Saves the same values the constructor restores. ShowPlan is the exception, and it always
        /// starts off.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Properties.Settings.Default.WindowWidth = MapWindow.Width;
            Properties.Settings.Default.WindowHeight = MapWindow.Height;
            Properties.Settings.Default.WindowTop = MapWindow.Top;
            Properties.Settings.Default.WindowLeft = MapWindow.Left;
            Properties.Settings.Default.ZoomLevel = myMap.ZoomLevel;
            Properties.Settings.Default.TopMost = MapWindow.Topmost;
            Properties.Settings.Default.ShowAI_Plane = ShowAI_Plane;
            Properties.Settings.Default.ShowAI_Ship = ShowAI_Ship;
            Properties.Settings.Default.NoseUp = NoseUp;
            Properties.Settings.Default.FixCenter = FixCenter;
            Properties.Settings.Default.port = port;
            Properties.Settings.Default.ipaddress = ipaddress;
            Properties.Settings.Default.Network = iNetwork;
            Properties.Settings.Default.Save();
        }


        /// <summary>
        /// Lets the user pick a plan file and draws its waypoints. The first line must be exactly
        /// "[flightplan]", or nothing is drawn. Each line that starts with "waypoint" is split on
        /// commas; field 5 gives the latitude and field 6 the longitude. The arrays hold 100
        /// waypoints.
        /// </summary>
        private void ReadPlan_9()
        {
            OpenFileDialog op = new OpenFileDialog();

            op.FileName = "";
            op.DefaultExt = "*.pln";

            if (op.ShowDialog() == true)
            {
                string[] sIcao = new string[100];
                double[] lat = new double[100];
                double[] lon = new double[100];
                int iPlanNum = 0;

                StreamReader sr = new StreamReader(op.FileName);
                string line = sr.ReadLine();
                if (string.Compare(line, "[flightplan]") == 0)
                {
                    // Peek returns -1 at the end of the file, so the loop stops there. It also
                    // stops when the next character's code is 0 or 1.
                    while (sr.Peek() > 1)
                    {
                        line = sr.ReadLine();
                        if (line.StartsWith("waypoint"))
                        {
                            string[] lines = line.Split(',');

                            sIcao[iPlanNum] = lines[1].Trim();//空港ICAO

                            //緯度
                            double flag = 1.0F;
                            double iLatD = 0.0F;
                            double iLatM = 0.0F;
                            string strLat = "";
                            // Degrees: the loop collects digits up to the first space after the
                            // first character, and 'S' sets the sign to minus. Take a field made
                            // of a space, then N35°, then a space, then 33.25'. The leading space
                            // is passed because i is 0, 'N' and '°' are ignored, and 35 is
                            // collected.
                            for (int i = 0; i < lines[5].Length; i++)
                            {
                                char a = lines[5][i];

                                if (i != 0)
                                {
                                    if (a == ' ')
                                    {
                                        break;
                                    }
                                }

                                if (a == 'S')
                                {
                                    flag = -1.0;
                                    continue;
                                }

                                if (Char.IsDigit(a))
                                {
                                    strLat = strLat + a;
                                }
                            }
                            iLatD = double.Parse(strLat);
                            // Minutes are the five characters that end one before the last. In the
                            // example, "33.25'" gives 33.25, and the latitude becomes 35 + 33.25 /
                            // 60 = 35.554.
                            strLat = lines[5].Substring((lines[5].Length - 6), 5);
                            iLatM = double.Parse(strLat);
                            lat[iPlanNum] = flag * (iLatD + (iLatM / 60.0));

                            //経度
                            flag = 1.0F;
                            double iLonD = 0.0F;
                            double iLonM = 0.0F;
                            string strLon = "";
                            // Same steps as for the latitude, with 'W' as the minus sign.
                            for (int i = 0; i < lines[6].Length; i++)
                            {
                                char a = lines[6][i];

                                if (i != 0)
                                {
                                    if (a == ' ')
                                    {
                                        break;
                                    }
                                }

                                if (a == 'W')
                                {
                                    flag = -1.0;
                                    continue;
                                }

                                if (Char.IsDigit(a))
                                {
                                    strLon = strLon + a;
                                }
                            }
                            iLonD = double.Parse(strLon);
                            strLon = lines[6].Substring((lines[6].Length - 6), 5);
                            iLonM = double.Parse(strLon);
                            lon[iPlanNum] = flag * (iLonD + (iLonM / 60.0));

                            iPlanNum = iPlanNum + 1;
                        }
                    }

                }
                sr.Close();
                // A file with no waypoint lines leaves any route already on the map as it is.
                if (iPlanNum != 0)
                {
                    DrawPlanline(lat, lon, iPlanNum);
                }
            }
        }

        /// <summary>
        /// Draws the first iPlanNum waypoints as the red route Planline.
        /// </summary>
        private void DrawPlanline(IList<double> lat, IList<double> lon, int iPlanNum)
        {
            // Removing the line first lets the same polyline be added again, because a WPF element
            // can have only one parent.
            myMap.Children.Remove(Planline);
            Planline.Locations = new LocationCollection();
            Planline.Stroke = new SolidColorBrush(Colors.Red);
            Planline.StrokeThickness = 4;
            Planline.Opacity = 1.0F;
            Location aloc = new Location();
            for (int i = 0; i < iPlanNum; i++)
            {
                aloc.Latitude = lat[i];
                aloc.Longitude = lon[i];
                // A new Location is built for each point. Adding aloc itself would make every
                // point share one object that the loop keeps changing.
                Planline.Locations.Add(new Location(aloc.Latitude, aloc.Longitude));
            }
            myMap.Children.Add(Planline);
        }

        /// <summary>
        /// Layout: an int count at offset 0, then records from offset 8. Each record is 2 doubles
        /// (latitude, longitude), 16 bytes in all. The loop stops at the count or at the first
        /// record that does not fit whole.
        /// </summary>
        private void ReadFLTPlan()
        {
            if (bPLNdata == null || bPLNdata.Length < sizeof(int))
            {
                return;
            }

            // Bytes 4 to 7 are skipped. For example, num 3 with 56 bytes reads three points (8 + 3
            // * 16 = 56), but with 50 bytes only two points fit.
            int num = BitConverter.ToInt32(bPLNdata, 0);
            List<double> lat = new List<double>();
            List<double> lon = new List<double>();
            int index = 8;

            for (int i = 0; i < num && index + 2 * 8 <= bPLNdata.Length; i++)
            {
                lat.Add(BitConverter.ToDouble(bPLNdata, index)); index = index + 8;
                lon.Add(BitConverter.ToDouble(bPLNdata, index)); index = index + 8;
            }

            //Flight PlanのMAP表示
            if (lat.Count != 0)
            {
                DrawPlanline(lat, lon, lat.Count);
            }
        }

        /// <summary>
        /// Adds one AI aircraft icon and its label to PlaneLayer. hdg arrives as 360 minus the
        /// received heading, so the rotation 360 - hdg + myMap.Heading equals the received heading
        /// plus the map heading.
        /// </summary>
        private void SetAIPlane(double alt, double lat, double lon, double hdg, string atcid)
        {
            string myPath;

            Location aloc = new Location();
            aloc.Longitude = lon; aloc.Latitude = lat;

            BitmapImage bmp2 = new BitmapImage();
            
            PositionOrigin OriCenter = new PositionOrigin();
            PositionOrigin OriCenterTop = new PositionOrigin();
            TextBlock textBlk = new TextBlock();

            Image im2 = new Image();
            int ialt;

            //Ai_Planeのイメージ表示
            myPath = AppPath + "/Image/AIPlane.png";
            bmp2.BeginInit();
            bmp2.UriSource = new Uri(myPath);
            bmp2.DecodePixelHeight = 128;
            bmp2.EndInit();
            im2.Height = 40;
            im2.Source = bmp2;
            im2.Opacity = 0.8;
            im2.Stretch = System.Windows.Media.Stretch.Uniform;

            Matrix rotMatrix = ((MatrixTransform)im2.RenderTransform).Matrix;

            im2.RenderTransformOrigin = new Point(0.5, 0.5);
            // With a received heading of 90 and a map heading of 0, hdg is 270 and the rotation is
            // 90, pointing east. In nose-up mode with an own heading of 90, the map heading is 270
            // and the rotation is 360. The icon then points up, like the own aircraft.
            rotMatrix.Rotate(360 - hdg + myMap.Heading);
            im2.RenderTransform = new MatrixTransform(rotMatrix);
            
            OriCenter = PositionOrigin.Center;
            OriCenterTop.X = OriCenter.X;
            OriCenterTop.Y = OriCenter.Y -1;


            //高度表示
            textBlk.FontSize = 14;
            textBlk.FontWeight = FontWeights.Bold;
            textBlk.Foreground = new SolidColorBrush(Colors.Blue);
            // Depends on MyAlt set by ReadMyPlane on this tick, so ReadMyPlane must run first.
            ialt = (int)((alt - MyAlt) / 100);
            // The difference is in hundreds of feet, cut toward zero by the int cast. 2250 above
            // gives +22, 150 below gives -1, and 50 below gives 0, shown with no sign.
            if (ialt > 0)
                myPath = "+" + ialt;
            else
                myPath = ialt.ToString();
            textBlk.Text = "\n" + atcid + " " + myPath;

            PlaneLayer.AddChild(im2, aloc, OriCenter);
            PlaneLayer.AddChild(textBlk, aloc, OriCenterTop);

        }

        /// <summary>
        /// Uses the same header as ReadFLTPlan with 128-byte records: four doubles (altitude,
        /// latitude, longitude, heading) followed by three 32-byte text fields. Each byte becomes
        /// one char with the same code from 0 to 255, and trailing NULs are trimmed. Only the first
        /// text field is passed on for drawing.
        /// </summary>
        private void ReadAIPlane()
        {
            if (bAIdata == null || bAIdata.Length < sizeof(int))
            {
                return;
            }

            int num = BitConverter.ToInt32(bAIdata, 0);
            double AI_alt;
            double AI_Lat;
            double AI_Lon;
            double AI_Head;
            string AI_Atcid, AI_LiveryVCP, AI_Title;
            int index = 8;

            // For example, num 2 with 264 bytes reads both records (8 + 2 * 128); with 200 bytes
            // only the first record is read.
            for (int i = 0; i < num && index + 4 * 8 + 3 * 32 <= bAIdata.Length; i++)
            {
                AI_alt = BitConverter.ToDouble(bAIdata, index); index = index + 8;
                AI_Lat = BitConverter.ToDouble(bAIdata, index); index = index + 8;
                AI_Lon = BitConverter.ToDouble(bAIdata, index); index = index + 8;
                // The heading is reversed here and reversed again in SetAIPlane.
                AI_Head = 360 - BitConverter.ToDouble(bAIdata, index); index = index + 8;

                AI_Atcid = "";
                for (int j = 0; j < 32; j++)
                {
                    AI_Atcid = AI_Atcid + (char)bAIdata[j + index];
                }
                AI_Atcid = AI_Atcid.TrimEnd('\0');
                index = index + 32;

                AI_LiveryVCP = "";
                for (int j = 0; j < 32; j++)
                {
                    AI_LiveryVCP = AI_LiveryVCP + (char)bAIdata[j + index];
                }
                AI_LiveryVCP = AI_LiveryVCP.TrimEnd('\0');
                index = index + 32;

                AI_Title = "";
                for (int j = 0; j < 32; j++)
                {
                    AI_Title = AI_Title + (char)bAIdata[j + index];
                }
                AI_Title = AI_Title.TrimEnd('\0');
                index = index + 32;

                //AI_PlaneのMAP表示
                SetAIPlane(AI_alt, AI_Lat, AI_Lon, AI_Head, AI_Atcid);

            }

        }

        /// <summary>
        /// Adds one boat icon. nc 0 draws the ship image at height 24; any other value draws the
        /// carrier image at height 30 with its title in orange below it. The icon turns by the
        /// received heading plus the map heading, as for AI aircraft.
        /// </summary>
        private void SetAIBoat(double lat, double lon, double hdg, int nc, string szTitle)
        {
            string myPath;

            Location aloc = new Location();
            aloc.Longitude = lon;
            aloc.Latitude = lat;

            BitmapImage bmp3 = new BitmapImage();

            Image im3 = new Image();
            if (nc == 0)
            {
                myPath = AppPath + "/Image/AIShip.png";
                im3.Height = 24;
            }
            else
            {
                myPath = AppPath + "/Image/AICarrier.png";
                im3.Height = 30;
            }

            bmp3.BeginInit();
            bmp3.UriSource = new Uri(myPath);
            bmp3.DecodePixelHeight = 128;
            bmp3.EndInit();
            im3.Source = bmp3;
            im3.Opacity = 1.0;
            im3.Stretch = System.Windows.Media.Stretch.Uniform;

            Matrix rotMatrix = ((MatrixTransform)im3.RenderTransform).Matrix;

            im3.RenderTransformOrigin = new Point(0.5, 0.5);
            rotMatrix.Rotate(360 - hdg + myMap.Heading);
            im3.RenderTransform = new MatrixTransform(rotMatrix);

            PositionOrigin OriCenter = new PositionOrigin();

            OriCenter = PositionOrigin.Center;

            PlaneLayer.AddChild(im3, aloc, OriCenter);
            
            //艦船名の表示
            if (nc != 0)//空母のみ
            {
                PositionOrigin OriCenterTop = new PositionOrigin();
                OriCenterTop.X = OriCenter.X;
                OriCenterTop.Y = OriCenter.Y - 1;

                TextBlock textBlk = new TextBlock();
            
                textBlk.FontSize = 14;
                textBlk.FontWeight = FontWeights.Bold;
                textBlk.Foreground = new SolidColorBrush(Colors.Orange);
                textBlk.Text = "\n" + szTitle;

                PlaneLayer.AddChild(textBlk, aloc, OriCenterTop);
            }
        }

        /// <summary>
        /// Records are 60 bytes: latitude, longitude and heading doubles, an int that picks ship or
        /// carrier, and a 32-byte title read like the AI aircraft text. For example, num 1 needs at
        /// least 68 bytes.
        /// </summary>
        private void ReadAIBoat()
        {
                if (bAIBdata == null || bAIBdata.Length < sizeof(int))
                {
                    return;
                }

                int num = BitConverter.ToInt32(bAIBdata, 0);
                double Lat;
                double Lon;
                double Head;
                int Nc;
                string AI_Title;
                int index = 8;

                for (int i = 0; i < num && index + 3 * 8 + 4 + 32 <= bAIBdata.Length; i++)
                {
                    Lat = BitConverter.ToDouble(bAIBdata, index); index = index + 8;
                    Lon = BitConverter.ToDouble(bAIBdata, index); index = index + 8;
                    Head = 360 - BitConverter.ToDouble(bAIBdata, index); index = index + 8;
                    Nc = BitConverter.ToInt32(bAIBdata, index); index = index + 4;

                    AI_Title = "";
                    for (int j = 0; j < 32; j++)
                    {
                        AI_Title = AI_Title + (char)bAIBdata[j + index];
                    }
                    AI_Title = AI_Title.TrimEnd('\0');
                    index = index + 32;

                    //AI_BoatのMAP表示
                    SetAIBoat(Lat, Lon, Head, Nc, AI_Title);
                }
        }

        /// <summary>
        /// Turning the route on sets the flag, and opens the file dialog when SelectFS is 9. Later
        /// ticks draw the route from the plan buffer. Turning the route off removes the line at
        /// once.
        /// </summary>
        private void checkBox1_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox1.IsChecked == true)
            {
                ShowPlan = 1;
                if (SelectFS == 9)
                {
                    ReadPlan_9();
                }
            }
            else
            {
                ShowPlan = 0;
                myMap.Children.Remove(Planline);
            }
        }

        private void checkBox2_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox2.IsChecked == true)
            {
                MapWindow.Topmost = true;
            }
            else
            {
                MapWindow.Topmost = false;
            }
        }

        /// <summary>
        /// Off stops both the AI aircraft request stage and its drawing. Icons already on the map
        /// vanish when the next tick clears the layer.
        /// </summary>
        private void checkBox3_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox3.IsChecked == true)
            {
                ShowAI_Plane = 1;
            }
            else
            {
                ShowAI_Plane = 0;
            }
        }


        /// <summary>
        /// Takes effect on the next ReadMyPlane, which resets the map heading to 0 when this is
        /// off.
        /// </summary>
        private void checkBox4_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox4.IsChecked == true)
            {
                NoseUp = 1;
            }
            else
            {
                NoseUp = 0;
            }

        }

        private void checkBox5_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox5.IsChecked == true)
            {
                ShowAI_Ship = 1;
            }
            else
            {
                ShowAI_Ship = 0;
            }
        }

        /// <summary>
        /// While this is on, ReadMyPlane recentres the map on the aircraft on each tick.
        /// </summary>
        private void checkBox6_Click(object sender, RoutedEventArgs e)
        {
            if (checkBox6.IsChecked == true)
            {
                FixCenter = 1;
            }
            else
            {
                FixCenter = 0;
            }
        }

        /// <summary>
        /// Changes the address and port used by later requests. The address is only checked when
        /// ClientStart parses it.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            LANSetting setting = new LANSetting();

            setting.Owner = this;

            setting.textBox1.Text = ipaddress;
            setting.textBox2.Text = port.ToString();

            //モーダルダイアログの場合
            setting.ShowDialog();

            //OKボタンなら設定を反映、CANCELボタンなら何もしない
            if (setting.DialogResult == true)
            {
                ipaddress = setting.textBox1.Text;
                // A port that is not a number leaves the previous port in place.
                port = int.TryParse(setting.textBox2.Text, out int newPort) ? newPort : port;
            }

        }

        /// <summary>
        /// Opens a new TCP connection for every request. It sends the command as UTF-16 text
        /// "CMD:n" and reads asynchronously until the server closes the connection. A failure here
        /// clears iConnect, which stops the network cycle; a failed read is sent again.
        /// </summary>
        private bool ClientStart(int iData)
        {

            AsyncParam ap = new AsyncParam();
            try
            {
                // A malformed address throws here and is caught like any other failure.
                IPAddress ipAdd = IPAddress.Parse(ipaddress.Trim());
                IPEndPoint ie = new IPEndPoint(ipAdd, port);

                //TcpClientを作成し、サーバーと接続する
                ap.client = new TcpClient();
                // 1024 bytes is only the size of each read. The reply can be any length, because
                // Receive appends every chunk to data.
                ap.readbuf = new byte[1024];
                ap.data = new List<byte>();
                ap.iData = iData;

                //送受信のタイムアウト時間を指定
                ap.client.SendTimeout = 2;

                // Connect is synchronous, so the UI thread waits here on every request.
                ap.client.Connect(ie);

                // The button gets the connected look after each successful connect, not only the
                // first.
                button2.Content = "DisConnect";
                button2.Background = System.Windows.Media.Brushes.Lime;
                button2.Foreground = System.Windows.Media.Brushes.Black;

                //NetworkStreamを取得
                NetworkStream ns = ap.client.GetStream();

                // Each command is 5 characters, which is 10 bytes in UTF-16. An iData outside 1 to
                // 4 sends nothing but still starts the read.
                if (iData == 1)
                {
                    //サーバーにデータを送信
                    byte[] sendBytes = System.Text.Encoding.Unicode.GetBytes("CMD:1");
                    ns.Write(sendBytes, 0, sendBytes.Length);
                }
                else if (iData == 2)
                {
                    //サーバーにデータを送信
                    byte[] sendBytes = System.Text.Encoding.Unicode.GetBytes("CMD:2");
                    ns.Write(sendBytes, 0, sendBytes.Length);
                }
                else if (iData == 3)
                {
                    //サーバーにデータを送信
                    byte[] sendBytes = System.Text.Encoding.Unicode.GetBytes("CMD:3");
                    ns.Write(sendBytes, 0, sendBytes.Length);
                }
                else if (iData == 4)
                {
                    //サーバーにデータを送信
                    byte[] sendBytes = System.Text.Encoding.Unicode.GetBytes("CMD:4");
                    ns.Write(sendBytes, 0, sendBytes.Length);
                }

                // Set before BeginRead, so no tick can send a second request for the same stage
                // while this one is pending.
                iWait = 1;

                ns.BeginRead(ap.readbuf, 0, ap.readbuf.Length, Receive, ap);

                return true;

            }
            catch (Exception)
            {
                //接続を閉じる
                if (ap.client != null)
                {
                    ap.client.Close();
                }
                button2.Content = "Connect";
                button2.Background = System.Windows.Media.Brushes.Green;
                button2.Foreground = System.Windows.Media.Brushes.White;
                // Clearing iConnect stops the cycle until the user presses button2 again. iDataNum
                // keeps its value, so the cycle resumes at the same stage.
                iConnect = 0;
                iWait = 0;
                return false;

            }
        }

        /// <summary>
        /// Runs on a background thread each time a read completes. It keeps starting reads until
        /// EndRead returns 0, meaning the server closed the connection, and only then hands over
        /// the whole reply.
        /// </summary>
        void Receive(IAsyncResult ar)
        {
            AsyncParam rap = (AsyncParam)ar.AsyncState;
            try
            {
                NetworkStream rns = rap.client.GetStream();
                //受信したデータのサイズを取得
                int bytes = rns.EndRead(ar);
                if (0 < bytes)
                {
                    //受信した分のデータをコピー
                    byte[] copybuf = new byte[bytes];
                    // Only the bytes filled by this read are copied, because readbuf is reused by
                    // the next read.
                    Array.Copy(rap.readbuf, copybuf, bytes);

                    //受信したデータを追記
                    rap.data.AddRange(copybuf);

                    //再度、受信を開始する
                    rns.BeginRead(rap.readbuf, 0, rap.readbuf.Length, Receive, rap);
                }
                else
                {
                    // Parsed on the UI thread, so the timer never reads a buffer while it is filled.
                    Dispatcher.Invoke(() => AnalizeData(rap.data, rap.iData));

                    // Set after Invoke returns, so the tick that sees 2 already has the new
                    // buffer.
                    iWait = 2;
                    //切断
                    rns.Close();
                    rap.client.Close();
                }
            }
            catch (Exception)
            {
                //受信に失敗したら切断し、次のTickで同じ要求を送り直す
                rap.client.Close();
                iWait = 0;
            }
        }

        /// <summary>
        /// Copies the collected reply into the buffer for its stage, resizing that field to the
        /// exact reply length; a null field gets a new array. An empty reply leaves an empty
        /// buffer, which the readers treat as no data. A stage number outside 1 to 4 stores
        /// nothing.
        /// </summary>
        void AnalizeData(List<byte> message, int iDataStatus)
        {
            byte[] recvBytes = new byte[message.Count];
            int i;

            for (i = 0; i < message.Count; i++)
            {
                recvBytes[i] = message[i];
            }

            // The target buffer is chosen by the request that was sent (iDataStatus), as
            // iDataNum moves on while a switched-off stage is skipped.
            if (iDataStatus == 1)
            {
                Array.Resize(ref bdata, recvBytes.Length);
                recvBytes.CopyTo(bdata, 0);
            }

            if (iDataStatus == 2)
            {
                Array.Resize(ref bAIdata, recvBytes.Length);
                recvBytes.CopyTo(bAIdata, 0);
            }

            if (iDataStatus == 3)
            {
                Array.Resize(ref bAIBdata, recvBytes.Length);
                recvBytes.CopyTo(bAIBdata, 0);
            }

            if (iDataStatus == 4)
            {
                Array.Resize(ref bPLNdata, recvBytes.Length);
                recvBytes.CopyTo(bPLNdata, 0);
            }
        }


        /// <summary>
        /// Opens the mapping by name on each call and copies the view's whole length into bdata.
        /// Any failure, such as no mapping with that name, is ignored, and bdata keeps its previous
        /// contents.
        /// </summary>
        private void Readdata_MMF()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("FSX2BMAP_DATA"))
                {
                    using (var stream = mmf.CreateViewStream())
                    using (var br = new System.IO.BinaryReader(stream))
                    {
                        Array.Resize(ref bdata, (int)br.BaseStream.Length);
                        br.Read(bdata, 0, bdata.Length);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same steps as Readdata_MMF, filling bAIdata from the AI aircraft mapping.
        /// </summary>
        private void ReadAI_MMF()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("FSX2BMAP_AI"))
                {
                    using (var stream = mmf.CreateViewStream())
                    using (var br = new System.IO.BinaryReader(stream))
                    {
                        Array.Resize(ref bAIdata, (int)br.BaseStream.Length);
                        br.Read(bAIdata, 0, bAIdata.Length);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same steps as Readdata_MMF, filling bAIBdata from the boat mapping.
        /// </summary>
        private void ReadAIB_MMF()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("FSX2BMAP_AIB"))
                {
                    using (var stream = mmf.CreateViewStream())
                    using (var br = new System.IO.BinaryReader(stream))
                    {
                        Array.Resize(ref bAIBdata, (int)br.BaseStream.Length);
                        br.Read(bAIBdata, 0, bAIBdata.Length);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same steps as Readdata_MMF, filling bPLNdata from the route mapping.
        /// </summary>
        private void ReadPLN_MMF()
        {
            try
            {
                using (var mmf = MemoryMappedFile.OpenExisting("FSX2BMAP_PLAN"))
                {
                    using (var stream = mmf.CreateViewStream())
                    using (var br = new System.IO.BinaryReader(stream))
                    {
                        Array.Resize(ref bPLNdata, (int)br.BaseStream.Length);
                        br.Read(bPLNdata, 0, bPLNdata.Length);
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Only toggles iConnect; the next tick makes the connection. Stopping leaves iWait and
        /// iDataNum as they are, so a restart continues at the stage it left.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if (iConnect == 1)
            {
                button2.Content = "Connect";
                button2.Background = System.Windows.Media.Brushes.Green;
                button2.Foreground = System.Windows.Media.Brushes.White;
                iConnect = 0;
            }
            else
            {
                iConnect = 1;
            }
        }

        /// <summary>
        /// Switching to 0 also stops the cycle, so the next tick reads the mapped files instead.
        /// </summary>
        private void comboBox2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            iNetwork = comboBox2.SelectedIndex;
            if (iNetwork == 0)//ネットワーク機能をOFFにする
            {
                button1.IsEnabled = false;
                button2.IsEnabled = false;
                button2.Content = "Connect";
                button2.Background = System.Windows.Media.Brushes.Green;
                button2.Foreground = System.Windows.Media.Brushes.White;
                iConnect = 0;
            }
            else//ネットワーク機能をONにする
            {
                button1.IsEnabled = true;
                button2.IsEnabled = true;
            }

        }
        /// <summary>
        /// State carried from BeginRead into Receive: the connection, the reused read buffer, the
        /// growing reply and the stage number that picks the target buffer. iData is a copy taken
        /// when the request starts, so later changes to iDataNum do not affect which buffer the
        /// reply fills.
        /// </summary>
        struct AsyncParam
        {
            public TcpClient client;
            public byte[] readbuf;
            public List<byte> data;
            public int iData;
        }
    }
}
