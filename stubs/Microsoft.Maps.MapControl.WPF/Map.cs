// Stand-in for the Bing Maps WPF control (Microsoft.Maps.MapControl.WPF), which no registry
// here serves. It holds only what MainWindow uses, keeps what it is given and draws no map:
// on Windows, put the real control's DLL in its place.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class LocationCollection : Collection<Location>
    {
    }

    public struct PositionOrigin
    {
        public double X { get; set; }
        public double Y { get; set; }

        public static PositionOrigin Center
        {
            get { return new PositionOrigin { X = 0.5, Y = 0.5 }; }
        }
    }

    public abstract class MapMode
    {
    }

    public class RoadMode : MapMode
    {
    }

    public class AerialMode : MapMode
    {
        public AerialMode()
        {
        }

        // No tiles are drawn here, so labels change nothing.
        public AerialMode(bool labels)
        {
        }
    }

    // The children are kept in Children; the panel lays none of them out.
    public class Map : Panel
    {
        public Map()
        {
            Center = new Location();
            ZoomLevel = 1;
            Mode = new RoadMode();
        }

        public Location Center { get; set; }
        public double ZoomLevel { get; set; }
        public double Heading { get; set; }
        public MapMode Mode { get; set; }

        public void SetView(Location center, double zoomLevel)
        {
            Center = center;
            ZoomLevel = zoomLevel;
        }
    }

    public class MapLayer : Panel
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.RegisterAttached("Position", typeof(Location), typeof(MapLayer));
        public static readonly DependencyProperty PositionOriginProperty =
            DependencyProperty.RegisterAttached("PositionOrigin", typeof(PositionOrigin), typeof(MapLayer));

        public void AddChild(UIElement element, Location location, PositionOrigin origin)
        {
            element.SetValue(PositionProperty, location);
            element.SetValue(PositionOriginProperty, origin);
            Children.Add(element);
        }
    }

    public class MapPolyline : Shape
    {
        public LocationCollection Locations { get; set; }

        protected override Geometry DefiningGeometry
        {
            get { return Geometry.Empty; }
        }
    }
}
