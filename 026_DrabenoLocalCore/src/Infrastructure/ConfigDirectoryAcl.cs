/*
 * Locks down a Windows config directory and takes over its direct entries whose owner is not a
 * privileged SID. Harden reads the directory's access rules and passes them to IsHardened. Only
 * when that check fails does it replace them with the protected set from BuildTarget. It then
 * reads the owner SID of each direct file and subdirectory. Names whose owner is not SYSTEM,
 * Administrators or the TrustedInstaller SID are recorded and handed to TryTakeOwnership. The
 * result returns whether the directory ACL was rewritten, the recorded names, and any exception
 * message.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// ล็อกสิทธิ์โฟลเดอร์ config กัน privilege-escalation ข้าม user บนเครื่อง —
/// ตัด inheritance แล้วตั้งสิทธิ์ explicit: SYSTEM/Administrators ได้ FullControl,
/// Users ได้ ReadAndExecute เท่านั้น
/// ไฟล์/โฟลเดอร์ย่อยชั้นแรกที่ owner ไม่ใช่ SYSTEM/Administrators/TrustedInstaller
/// → บันทึกชื่อไว้ แล้วยึด owner เป็น Administrators (ไฟล์: ล้างกฎ explicit ทั้งหมด
/// ให้กลับไปรับสิทธิ์จากโฟลเดอร์) — idempotent: ACL ที่ล็อกแล้วจะไม่ถูกเขียนซ้ำ
/// </summary>
[SupportedOSPlatform("windows")]
public static class ConfigDirectoryAcl
{
    private static readonly SecurityIdentifier SystemSid =
        new(WellKnownSidType.LocalSystemSid, null);

    private static readonly SecurityIdentifier AdminsSid =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private static readonly SecurityIdentifier UsersSid =
        new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// Held as a fixed SID string so that IsPrivileged counts it as a privileged owner and rule
    /// holder, alongside SYSTEM and Administrators.
    /// </summary>
    private static readonly SecurityIdentifier TrustedInstallerSid =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    /// <summary>
    /// Combines container and object inheritance, so each built rule reaches both subfolders and
    /// files. IsHardened requires exactly these flags on the FullControl rules, so a rule carrying
    /// only one of them makes the directory count as not hardened.
    /// </summary>
    private const InheritanceFlags Inherit =
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    /// <summary>
    /// An Allow rule for a non-privileged SID that carries even one of these bits fails IsHardened.
    /// For example, Users with Modify includes CreateFiles and Delete, so it fails, while
    /// ReadAndExecute carries none of these bits and passes.
    /// </summary>
    private const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles |
        FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes |
        FileSystemRights.Delete |
        FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;

    /// <summary>
    /// Changed is true only when the directory ACL was rewritten at step 1. On a SystemException,
    /// Changed is false and Error holds the message, while names collected before the exception are
    /// still returned.
    /// </summary>
    public static ConfigDirectoryAclResult Harden(string directory)
    {
        var attention = new List<string>();
        try
        {
            var dir = new DirectoryInfo(directory);
            // A missing directory is not treated as an error: Changed is false, Attention is empty
            // and Error stays null.
            if (!dir.Exists)
                return new ConfigDirectoryAclResult(false, attention, null);

            var changed = false;

            // 1) ACL ของ directory: protect, ตัด inheritance, ตั้งชุด canonical
            //    (SYSTEM/Administrators FullControl, Users ReadAndExecute)
            var dirSecurity = dir.GetAccessControl(AccessControlSections.Access);
            // Skipping the write when the ACL already passes keeps repeated calls from rewriting
            // it, and Changed stays false in that case.
            var dirAlreadyHardened = IsHardened(dirSecurity);
            if (!dirAlreadyHardened)
            {
                // The built security has protection on and inherited rules dropped. After this
                // write the directory carries only the three explicit rules from BuildTarget.
                dir.SetAccessControl(BuildTarget());
                changed = true;
            }

            // 2) ไฟล์/โฟลเดอร์ย่อยชั้นแรก: owner ที่ไม่น่าเชื่อถือ → บันทึกชื่อไว้
            //    แล้วยึดเป็น Administrators
            foreach (var item in dir.EnumerateFileSystemInfos())
            {
                // The owner is read separately for files and directories because they use
                // different security classes. A null owner, or any other FileSystemInfo type,
                // skips the entry.
                SecurityIdentifier? owner = item switch
                {
                    FileInfo f => f.GetAccessControl(AccessControlSections.Owner)
                                    .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier,
                    DirectoryInfo d => d.GetAccessControl(AccessControlSections.Owner)
                                        .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier,
                    _ => null,
                };
                // The name is recorded before the takeover attempt, so it appears in Attention
                // even if TryTakeOwnership fails and swallows the error.
                if (owner is not null && !IsTrustedOwner(owner))
                {
                    attention.Add(item.Name);
                    TryTakeOwnership(item);
                }
            }

            return new ConfigDirectoryAclResult(changed, attention, null);
        }
        catch (SystemException ex)
        {
            return new ConfigDirectoryAclResult(false, attention, ex.Message);
        }
    }

    /// <summary>
    /// Passes only when three things hold: access rules are protected from inheritance, no
    /// non-privileged SID has an Allow rule with a WriteRights bit, and both SYSTEM and
    /// Administrators have an Allow FullControl rule with exactly the Inherit flags. The Users rule
    /// is not required to be present.
    /// </summary>
    public static bool IsHardened(DirectorySecurity security)
    {
        if (!security.AreAccessRulesProtected)
            return false;

        // Rules are read as SecurityIdentifier, which is what makes the SecurityIdentifier cast in
        // the check below valid for every rule.
        var rules = security
            .GetAccessRules(true, true, typeof(SecurityIdentifier))
            .Cast<FileSystemAccessRule>()
            .ToList();

        // กฎ Allow ของ SID ที่ไม่ใช่ privileged ต้องไม่มีสิทธิ์เขียน/ลบ/เปลี่ยนสิทธิ์/ยึด owner
        if (rules.Any(r => r.AccessControlType == AccessControlType.Allow &&
                           !IsPrivileged((SecurityIdentifier)r.IdentityReference) &&
                           (r.FileSystemRights & WriteRights) != 0))
            return false;

        // FullControl is matched as a mask, so a rule with extra bits still counts. A FullControl
        // rule that applies to this folder only does not count.
        bool HasFull(SecurityIdentifier sid) => rules.Any(r =>
            r.AccessControlType == AccessControlType.Allow &&
            sid.Equals(r.IdentityReference) &&
            (r.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl &&
            r.InheritanceFlags == Inherit);

        return HasFull(SystemSid) && HasFull(AdminsSid);
    }

    /// <summary>
    /// Protection on with preserve off means the returned security holds just these three explicit
    /// rules, each inheriting to files and subfolders.
    /// </summary>
    private static DirectorySecurity BuildTarget()
    {
        var target = new DirectorySecurity();
        target.SetAccessRuleProtection(true, false);
        target.AddAccessRule(new FileSystemAccessRule(
            SystemSid, FileSystemRights.FullControl,
            Inherit, PropagationFlags.None, AccessControlType.Allow));
        target.AddAccessRule(new FileSystemAccessRule(
            AdminsSid, FileSystemRights.FullControl,
            Inherit, PropagationFlags.None, AccessControlType.Allow));
        target.AddAccessRule(new FileSystemAccessRule(
            UsersSid, FileSystemRights.ReadAndExecute,
            Inherit, PropagationFlags.None, AccessControlType.Allow));
        return target;
    }

    // SID ที่ถือว่ามีสิทธิ์สูง: SYSTEM / Administrators / TrustedInstaller
    private static bool IsPrivileged(SecurityIdentifier sid)
        => sid.Equals(SystemSid) || sid.Equals(AdminsSid) || sid.Equals(TrustedInstallerSid);

    // owner ที่ยอมรับได้ = SID ที่มีสิทธิ์สูง
    private static bool IsTrustedOwner(SecurityIdentifier sid)
        => IsPrivileged(sid);

    // owner ผิดปกติ → ยึดเป็น Administrators; ไฟล์: เปิด inheritance แล้วลบกฎ explicit
    // ทั้งหมดให้ได้สิทธิ์ตามโฟลเดอร์ — non-fatal: ล้มแล้วจะลองใหม่ครั้งหน้า
    private static void TryTakeOwnership(FileSystemInfo item)
    {
        // Any SystemException from either branch is swallowed, so a failure on one entry does not
        // stop Harden's loop over the remaining entries.
        try
        {
            if (item is FileInfo file)
            {
                // A fresh security object with only the owner set, so this first write changes the
                // owner and leaves the access rules alone.
                var setOwner = new FileSecurity();
                setOwner.SetOwner(AdminsSid);
                file.SetAccessControl(setOwner);

                var opened = file.GetAccessControl(AccessControlSections.Access);
                // Turning protection off lets the file inherit from the hardened directory.
                // GetAccessRules(true, false) lists only explicit rules, and each one is then
                // removed.
                opened.SetAccessRuleProtection(false, false);
                foreach (FileSystemAccessRule rule in
                         opened.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    opened.RemoveAccessRuleSpecific(rule);
                // The access changes are written in a second call, after the owner change has been
                // applied.
                file.SetAccessControl(opened);
            }
            else if (item is DirectoryInfo dir)
            {
                // Subdirectories get only the owner change; their access rules are left as they
                // are.
                var setOwner = new DirectorySecurity();
                setOwner.SetOwner(AdminsSid);
                dir.SetAccessControl(setOwner);
            }
        }
        catch (SystemException)
        {
            // non-fatal; ลองใหม่ครั้งหน้า
        }
    }
}

/// <summary>Sıkılaştırma sonucu: ACL değişti mi, dikkat gerektiren adlar ve varsa hata.</summary>
public sealed record ConfigDirectoryAclResult(bool Changed, IReadOnlyList<string> Attention, string? Error);
