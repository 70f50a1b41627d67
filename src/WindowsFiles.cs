/*
 * Private paths and image conversion for the program and its helper command lines. A private path
 * is no reparse point, is owned by the current user, and its ACL allows nobody but that user and
 * the local system account. EnsurePrivateDirectory creates or re-secures a folder so that what is
 * written inside inherits the same ACL; Verify throws IOException when a path is not private.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace CalviRio;

internal static class WindowsFiles
{
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);

    public static void EnsurePrivateDirectory(string path)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User!;
        var security = new DirectorySecurity();
        security.SetOwner(user);
        // Protected, so nothing is inherited from the parent; the rules themselves are inherited
        // by every folder and file created inside.
        security.SetAccessRuleProtection(true, false);
        foreach (var account in new[] { user, LocalSystem })
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow));
        var directory = new DirectoryInfo(path);
        if (directory.Exists) directory.SetAccessControl(security);
        else directory.Create(security);
        Verify(path, directory: true);
    }

    public static void Verify(string path, bool directory = false)
    {
        FileSystemInfo info = directory ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException($"CalviRio 数据路径无效：{path}");
        FileSystemSecurity security = info is DirectoryInfo folder ? folder.GetAccessControl() : ((FileInfo)info).GetAccessControl();
        using var identity = WindowsIdentity.GetCurrent();
        var user = identity.User!;
        if (!user.Equals(security.GetOwner(typeof(SecurityIdentifier)))
            || security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(rule =>
                rule.AccessControlType == AccessControlType.Allow
                && !user.Equals(rule.IdentityReference) && !LocalSystem.Equals(rule.IdentityReference)))
            throw new IOException($"CalviRio 数据路径不是当前用户私有的：{path}");
    }

    /// <summary>Writes a PNG that fits pixels × pixels, keeping the aspect ratio; a smaller image is not enlarged.</summary>
    public static void ConvertImage(string source, string destination, int pixels)
    {
        using var image = System.Drawing.Image.FromFile(source);
        var factor = Math.Min(1, Math.Min((double)pixels / image.Width, (double)pixels / image.Height));
        using var bitmap = new System.Drawing.Bitmap(
            Math.Max(1, (int)Math.Round(image.Width * factor)), Math.Max(1, (int)Math.Round(image.Height * factor)));
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
        }
        bitmap.Save(destination, System.Drawing.Imaging.ImageFormat.Png);
    }
}
