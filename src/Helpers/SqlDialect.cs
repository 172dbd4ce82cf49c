namespace obdanor.addin.Helpers
{
    public static class SqlDialect
    {
        /// <summary>
        /// Quotes an identifier for the engine of a db_ref: backticks for mysql://, double quotes
        /// otherwise; the quote character inside the name is doubled.
        /// </summary>
        public static string QuoteIdent(string dbRef, string name)
        {
            string q = dbRef != null && dbRef.StartsWith("mysql://") ? "`" : "\"";
            return q + (name ?? "").Replace(q, q + q) + q;
        }
    }
}
