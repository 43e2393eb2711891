// Stand-in for .NET Framework's System.DirectoryServices.AccountManagement, which Mono lacks.
// No directory here: User.cs's calls are answered from this machine's /etc/passwd and /etc/group.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        /// <summary>
        /// Only Domain is defined in this stub, while the real enum also has Machine and
        /// ApplicationDirectory.
        /// </summary>
        Domain = 1
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public string SamAccountName { get; protected set; }
        public string DisplayName { get; protected set; }
        /// <summary>
        /// Description, like EmailAddress below, is never assigned and stays null here, whereas the
        /// real classes fill both from the directory.
        /// </summary>
        public string Description { get; }

        public void Dispose()
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(string samAccountName)
        {
            this.SamAccountName = samAccountName;
        }
    }

    public class UserPrincipal : Principal
    {
        private readonly string groupId;

        private UserPrincipal(string[] passwd)
        {
            this.SamAccountName = passwd[0];
            this.DisplayName = passwd[4].Split(',')[0];
            this.groupId = passwd[3];
        }

        // The user running this process, null when /etc/passwd does not hold it
        public static UserPrincipal Current
        {
            get
            {
                string[] passwd = File.ReadAllLines("/etc/passwd")
                    .Select(line => line.Split(':'))
                    .FirstOrDefault(fields => fields.Length >= 7 && fields[0] == Environment.UserName);
                return passwd == null ? null : new UserPrincipal(passwd);
            }
        }

        public string EmailAddress { get; }

        // The groups of /etc/group that hold the user, the primary group included
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            return new PrincipalSearchResult<Principal>(File.ReadAllLines("/etc/group")
                .Select(line => line.Split(':'))
                .Where(fields => fields.Length >= 4 &&
                    (fields[2] == this.groupId || fields[3].Split(',').Contains(this.SamAccountName)))
                .Select(fields => (Principal)new GroupPrincipal(fields[0]))
                .ToList());
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.results.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
