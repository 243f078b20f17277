using System.Drawing;

namespace Brimerel.TriPlusII.Utilities
{
    public static class ImageUtility
    {
        /// <summary>
        /// The named image of the plug-in's resources. No art ships, so every name gives a blank
        /// placeholder of the background color.
        /// </summary>
        public static Image GetImageFromResource(string name, Color background)
        {
            Bitmap image = Properties.Resources.ResourceManager.GetObject(name) as Bitmap;
            if (image == null)
            {
                image = new Bitmap(160, 120);
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(background);
                }
            }
            return image;
        }
    }
}
