/*
 * A credential as deserialized from the credential lookup and search calls; Password is filled
 * when fetched with the password shown, and the nullable flags may be absent.
 */
using System;

namespace velrofen.client
{
    public class Credential
    {
        public Guid Id { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SudoCommand { get; set; }
        public bool? ChangeOnCheckout { get; set; }
        public bool? ChangeOnRelease { get; set; }
    }
}
