using System;

namespace AsyncRFIDReader
{
    public class Reworked : Attribute // Attribute that can be applied to an enum to note that the enum is no longer "live" and should not be used in any function calls.
    {
        public Reworked()
        {
             
        }
    }

    public class Helper : Attribute // Attribute that can be applied to a function to denote that the application will not call this function directly, but will use it to call other functions.
    {
        public Helper()
        {

        }
    }

    /// <summary>
    /// Tags a function with a group name. The only constructor always replaces the empty default
    /// with the name it is given, null included.
    /// </summary>
    public class FunctionGroup : Attribute
    {
        public String GroupName = "";

        public FunctionGroup(string groupName) 
        {
            GroupName = groupName;
        }
    }
}
