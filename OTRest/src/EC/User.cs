namespace EC
{
    /// <summary>
    /// A Content Server user.
    /// </summary>
    public class User
    {
        public string Name { get; set; }
        public int ID { get; set; }
    }
}
