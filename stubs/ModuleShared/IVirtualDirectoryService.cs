/*
 * Stand-in for the file manager plug-in's interface, which no registry serves: a service that
 * shows a folder in the panel's file manager under a name.
 */
using System.IO;

namespace FileManagerPlugin
{
    public interface IVirtualDirectoryService
    {
        void RegisterDirectory(string Name, DirectoryInfo Directory);
    }
}
