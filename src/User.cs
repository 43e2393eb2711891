/*
 * Records the logged-on user name and, when the machine belongs to a domain, reads that user's
 * directory display name, description, email and group names. The directory lookup is tried up to
 * seven times, with a one-second pause after each exception. Outside a domain only Username and
 * HasDomain are set, and Domain, DisplayName, Description, EmailAddress and Groups stay null.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Net.NetworkInformation;

namespace ZalneVan
{
    public class User
    {
        public User()
        {
            string username = Environment.GetEnvironmentVariable("USERNAME"); 
            
            this.Username = username;

            Logger.Log("Usuario " + username);

            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            Logger.Log("Dominio " + domain);

            // An empty DomainName means the machine is not joined to a domain.
            if (domain != "")
            {
                this.HasDomain = true;
                this.Domain = domain;
                int i = 0;
                // i counts attempts 0 to 6. A successful lookup sets i to 99, and the finally
                // block's increment still leaves it past 7, which ends the loop. A null
                // UserPrincipal.Current is logged and retried at once, without the pause.
                while (i < 7)
                {
                    try
                    {
                        Logger.Log(string.Format("Contatando AD tentativa #{0}", i));
                        // Fetch domain user properties from AD
                        using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
                        using (UserPrincipal user = UserPrincipal.Current)
                        {
                            if (user != null)
                            {
                                this.DisplayName = user.DisplayName;
                                this.Description = user.Description;
                                this.EmailAddress = user.EmailAddress;

                                List<string> groups = new List<string>();
                                // Authorization groups include groups reached through nesting.
                                // Each group is disposed right after its name is copied.
                                using (var result = user.GetAuthorizationGroups())
                                {
                                    foreach (GroupPrincipal group in result)
                                    {
                                        using (group)
                                        {
                                            groups.Add(group.SamAccountName);
                                        }
                                    }
                                }

                                if (groups != null)
                                {
                                    this.Groups = groups;
                                    i = 99;
                                }
                            }
                            else
                            {
                                Logger.Log("Usuario " + username + " nao localizado no dominio " + domain + ".");
                            }
                        }
                    }
                    catch (Exception e02)
                    {
                        Logger.Log(string.Format("Try #{0} Exception 02 caught: {1}", i, e02));
                        // Pausing before the next attempt gives a briefly unreachable directory
                        // time to respond.
                        System.Threading.Thread.Sleep(1000);
                    }
                    finally
                    {
                        i++;
                    }
                }
            }
            else
            {
                this.HasDomain = false;
                Logger.Log("Computador nao esta em um dominio.");
            }
        }

        public string Username { get; }
        public bool HasDomain { get; }
        public string Domain { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public string EmailAddress { get; }
        public List<string> Groups { get; }
    }
}
