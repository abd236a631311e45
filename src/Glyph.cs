/*
 * Lists the named icons available to the program.
 */
namespace TalriZa
{
 internal enum Glyph { None, Picture, Moon, Sun, Lock, Logout, Help, Download, Folder, Tool }

}
