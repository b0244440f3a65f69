/*
 * Builds cache file names for product images: the company and product ids, then a SHA-256 of the
 * URL, the product's revision token and a format tag. Invalidate gives a product a new random
 * revision, so its later names differ; before any Invalidate the revision is null and concatenates
 * as empty.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace VallaBex.Addin
{
    internal sealed class ProductImageCacheKey
    {
        private const string Format = "v2";
        private readonly Dictionary<string, string> _revisions = new Dictionary<string, string>();

        public void Invalidate(Guid company, Guid product)
        {
            _revisions[company.ToString("N") + product.ToString("N")] = Guid.NewGuid().ToString("N");
        }

        public string FileName(Guid company, Guid product, string url)
        {
            string productKey = company.ToString("N") + product.ToString("N");
            string revision;
            _revisions.TryGetValue(productKey, out revision);
            using (SHA256 sha = SHA256.Create())
                return productKey + "-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url + "|" + revision + "|" + Format))).Replace("-", "") + ".img";
        }
    }
}
