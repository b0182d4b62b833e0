/*
 * Holds an account's display name and email, with a LocalUserId fixed at construction to a fresh
 * 32-hex-digit GUID.
 */
using System;

namespace GoogleDrive.Core
{
    public class UserInfo
    {
        public string OwnerName { get; set; }
        public string Email { get; set; }
        public string LocalUserId { get; }
        public UserInfo()
        {
            LocalUserId = Guid.NewGuid().ToString().Replace("-", "");
        }
    }
}
