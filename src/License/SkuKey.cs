/*
 * Holds one licence entry as a struct; unset fields are null strings and false.
 */
namespace SOLNOTEC.License
{
    public struct SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public string bundle;
        public bool isEntry;
    }
}
