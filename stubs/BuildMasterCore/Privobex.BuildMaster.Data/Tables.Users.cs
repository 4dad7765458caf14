// Plain stand-in of the host's data layer: rows of the built-in users, groups and security tables.
namespace Privobex.BuildMaster.Data.Tables
{
    public partial class Users
    {
        public string User_Name { get; set; }
        public string Display_Name { get; set; }
        public string Email_Address { get; set; }
        public byte[] Password_Bytes { get; set; }
        public byte[] Salt_Bytes { get; set; }
        public bool LockedOut_Indicator { get; set; }
    }

    public partial class Groups
    {
        public string Group_Name { get; set; }
    }

    public partial class UserGroups
    {
        public string User_Name { get; set; }
        public string Group_Name { get; set; }
    }

    /// <summary>A role (a named set of tasks) as the security pages call it.</summary>
    public partial class Roles
    {
        public int Role_Id { get; set; }
        public string Role_Name { get; set; }
        public string Role_Description { get; set; }
    }

    public partial class Tasks
    {
        public int Task_Id { get; set; }
        public string Task_Name { get; set; }
    }

    public partial class RoleTasks
    {
        public int Role_Id { get; set; }
        public int Task_Id { get; set; }
    }

    public partial class RoleTasks_Extended : RoleTasks
    {
        public string Role_Name { get; set; }
        public string Task_Name { get; set; }
    }

    /// <summary>A role given to (G) or withheld from (D) a user (U) or group (G), in a scope.</summary>
    public partial class Privileges
    {
        public int Privilege_Id { get; set; }
        public string Principal_Name { get; set; }
        public string PrincipalType_Code { get; set; }
        public int Role_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
        public string PrivilegeType_Code { get; set; }
    }

    public partial class Privileges_Extended : Privileges
    {
        public string Role_Name { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public string Application_Name { get; set; }
        public string Environment_Name { get; set; }
    }
}
