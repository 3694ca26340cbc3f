/*
 * Loads embedded resources as streams or bitmaps by relative path. Each lookup builds an
 * "assembly;component/path" URI, using this assembly's short name unless another is given. If that
 * finds nothing, it tries the path alone. Bitmap methods return null when neither lookup finds the
 * file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace CALNOREN.Interlink
{
    internal static class ResourceMgr
    {
        /// <summary>
        /// Each access loads and decodes the file again and returns a separate image instance.
        /// </summary>
        public static BitmapImage FolderImage { get { return GetBitmap("assets/folder.png"); } }
        public static BitmapImage UploadFileImage { get { return GetBitmap("assets/upload.png"); } }
        public static BitmapImage CancelImage { get { return GetBitmap("assets/cancel.png"); } }
        public static BitmapImage InformationImage { get { return GetBitmap("assets/information.png"); } }
        public static BitmapImage RemoveImage { get { return GetBitmap("assets/remove.png"); } }
        public static BitmapImage GlobeImage { get { return GetBitmap("assets/globe.png"); } }
        public static BitmapImage InterlinkIcon { get { return GetBitmap("assets/interlink.png"); } }

        public static string ExecutingAssemblyName
        {
            get
            {
                // The full name also carries version, culture and key token; parsing it through
                // AssemblyName keeps only the short name that the component URI needs.
                string sFQN = typeof(ResourceMgr).Assembly.FullName;
                AssemblyName myName = new AssemblyName(sFQN);
                return myName.Name;
            }
        }

        public static string GetAssemblyName(Type type)
        {
            string sFQN = type.Assembly.FullName;
            AssemblyName myName = new AssemblyName(sFQN);
            return myName.Name;
        }

        public static Stream GetStream(string relativeUri, string assemblyName)
        {
            // For an assembly named A and the path assets/folder.png, the URI is
            // A;component/assets/folder.png.
            StreamResourceInfo sri = Application.GetResourceStream(new Uri(assemblyName + @";component/" + @relativeUri, UriKind.Relative));

            if (sri == null)
            {
                // in case we were called from an MEF dynamically loaded assembly, try without the prefix (from the hosting app)
                sri = Application.GetResourceStream(new Uri(relativeUri, UriKind.Relative));
            }

            return sri == null ? null : sri.Stream;
        }

        public static Stream GetStream(string relativeUri)
        {
            return GetStream(relativeUri, ExecutingAssemblyName);
        }

        /// <summary>
        /// Same as the overload that takes a name, except the assembly is the one that defines the
        /// given type.
        /// </summary>
        public static BitmapImage GetBitmap(string relativeUri, Type type)
        {
            // get the assembly name the type
            string assemblyName = GetAssemblyName(type);

            // get the stream of the resource
            Stream stream = GetStream(relativeUri, assemblyName);

            // return the bitmamp image
            if (stream == null)
            {
                return null;
            }
            // The stream is disposed as soon as SetSource returns, on both the normal and the
            // exception path.
            using (stream)
            {
                BitmapImage image = new BitmapImage();
                image.SetSource(stream);

                return image;
            }
        }

        public static BitmapImage GetBitmap(string relativeUri, string assemblyName)
        {
            // get the stream of the resource
            Stream stream = GetStream(relativeUri, assemblyName);

            // return the bitmamp image
            if (stream == null)
            {
                return null;
            }
            using (stream)
            {
                BitmapImage image = new BitmapImage();
                image.SetSource(stream);

                return image;
            }
        }

        /// <summary>
        /// Resolves against this assembly's own short name first.
        /// </summary>
        public static BitmapImage GetBitmap(string relativeUri)
        {
            return GetBitmap(relativeUri, ExecutingAssemblyName);
        }
    }
}
