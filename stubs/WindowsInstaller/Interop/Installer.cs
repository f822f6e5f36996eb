// Stand-in for the Windows Installer COM automation types (namespace WindowsInstaller, ProgID
// "WindowsInstaller.Installer"), which only Windows has: the members 005_AutoUpdate calls.
// It answers from the file that the setting WINDOWSINSTALLER_PRODUCTS names, one installed product
// a line: {PRODUCT-CODE}=path of the MSI that Windows Installer cached for it.
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsInstaller
{
    public enum MsiInstallState
    {
        msiInstallStateUnknown = -1,
        msiInstallStateLocal = 3
    }

    public class Installer
    {
        public ProductStateIndex ProductState { get; } = new ProductStateIndex();

        public ProductInfoIndex ProductInfo { get; } = new ProductInfoIndex();

        public class ProductStateIndex
        {
            public MsiInstallState this[string product]
            {
                get { return Products().ContainsKey(product) ? MsiInstallState.msiInstallStateLocal : MsiInstallState.msiInstallStateUnknown; }
            }
        }

        public class ProductInfoIndex
        {
            public string this[string product, string property]
            {
                get
                {
                    string package;
                    if (property != "LocalPackage" || !Products().TryGetValue(product, out package))
                        throw new ArgumentException($"Unknown product {product} or property {property}");
                    return package;
                }
            }
        }

        private static Dictionary<string, string> Products()
        {
            var products = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string file = Environment.GetEnvironmentVariable("WINDOWSINSTALLER_PRODUCTS");
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        products[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return products;
        }
    }
}
