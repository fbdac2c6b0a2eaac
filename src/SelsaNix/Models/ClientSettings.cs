/*
 * Holds the client window's position, size and maximized state, stored inside each saved
 * connection.
 */
using System.Drawing;

namespace SelsaNix.Models
{
    public class ClientSettings
    {
        public Point WindowLocation { get; set; }
        public Size WindowSize { get; set; }
        public bool WindowMaximized { get; set; }
        /// <summary>
        /// Defaults open the window maximized, with zero location and size.
        /// </summary>
        public static ClientSettings DefaultClientSettings()
        {
            return new ClientSettings
            {
                WindowLocation = new Point(0,0), 
                WindowSize = new Size(0, 0),
                WindowMaximized = true
            };
        }
    }
}
