/*
 * A file-dialog filter string: common image types first, then all files.
 */
namespace DORLAVIO.ComUtils
{
    using System;

    public static class SkinUtils
    {
        public static readonly String ImageFileFilters = "Image files (*.png;*.bmp;*.jpg;*.gif)|*.png;*.bmp;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*";
    }
}
