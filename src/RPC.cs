/*
 * Request handlers that each take the parsed query string and the request body. Four of them pass
 * the query to DB and return its status text. _download returns a folder under Mods, zipped in
 * memory.
 */
using System.Collections.Specialized;
using System.IO;
using Ionic.Zip;

namespace FC_MOD_Manager_Server
{
    class RPC
    {
        private DB db = new DB();

        public string _connect(NameValueCollection query, Stream input)
        {
            return db.connect();
        }

        public string _register(NameValueCollection query, Stream input)
        {
            return db.register(query);
        }

        public string _login(NameValueCollection query, Stream input)
        {
            return db.login(query);
        }

        public string _update(NameValueCollection query, Stream input)
        {
            return db.updateUser(query);
        }

        public byte[] _download(NameValueCollection query, Stream input)
        {
            // The path is relative, so Mods is looked up under the current directory. If name is
            // missing, Get returns null and Path.Combine throws.
            string szFolder = Path.Combine("Mods", query.Get("name"));

            if (!Directory.Exists(szFolder))
            {
                // An unknown mod gives an empty array rather than an error.
                return new byte[0];
            }

            using (ZipFile zip = new ZipFile())
            using (MemoryStream stream = new MemoryStream())
            {
                // The folder's contents go in at the root of the archive, so mod.txt is stored as
                // "mod.txt".
                zip.AddDirectory(szFolder);
                zip.Save(stream);
                return stream.ToArray();
            }
        }
    }
}
