namespace rfid_console
{
    /// <summary>
    /// An entry of the commissioning inventory list; it shows as its tag id, which the list's
    /// duplicate check (FindStringExact) relies on.
    /// </summary>
    public class CommissioningInventoryItem
    {
        private readonly string id;

        public CommissioningInventoryItem(string id)
        {
            this.id = id;
        }

        public override string ToString()
        {
            return id;
        }
    }
}
