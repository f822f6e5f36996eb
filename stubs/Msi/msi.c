/*
 * Stand-in for Windows Installer's msi.dll, which does not exist off Windows: only
 * MsiEnumRelatedProducts, the one function 001_InsightService calls. Msi.targets builds it into
 * libmsistub.so at build time and InsightService.dll.config maps "msi.dll" to it for Mono.
 *
 * The installed products come from the setting MSI_INSTALLED_PRODUCTS: pairs
 * "{upgrade code}={product code}" separated by ';'. Strings are UTF-16, as the caller
 * marshals them (CharSet.Unicode).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NO_MORE_ITEMS 259

/* Upgrade codes are GUIDs: compared without regard to letter case. */
static int SameCode(const uint16_t *code, const char *text, size_t length)
{
    size_t i;
    for (i = 0; i < length; i++)
    {
        if (code[i] == 0 || code[i] > 127 || tolower(code[i]) != tolower((unsigned char)text[i]))
        {
            return 0;
        }
    }
    return code[length] == 0;
}

static const char *Trimmed(const char *start, const char *end, size_t *length)
{
    while (start < end && isspace((unsigned char)*start)) start++;
    while (end > start && isspace((unsigned char)end[-1])) end--;
    *length = (size_t)(end - start);
    return start;
}

/* Writes into productBuf the product code of the index-th installed product that carries
   upgradeCode; ERROR_NO_MORE_ITEMS when there is no such product. */
unsigned int MsiEnumRelatedProductsW(const uint16_t *upgradeCode, unsigned int reserved, unsigned int index, uint16_t *productBuf)
{
    const char *products = getenv("MSI_INSTALLED_PRODUCTS");
    const char *entry = products;
    unsigned int found = 0;

    if (upgradeCode == NULL || reserved != 0 || productBuf == NULL)
    {
        return ERROR_INVALID_PARAMETER;
    }
    while (entry != NULL && *entry != '\0')
    {
        const char *end = strchr(entry, ';');
        const char *equals = memchr(entry, '=', end ? (size_t)(end - entry) : strlen(entry));
        if (end == NULL) end = entry + strlen(entry);
        if (equals != NULL)
        {
            size_t upgradeLength, productLength, i;
            const char *upgrade = Trimmed(entry, equals, &upgradeLength);
            const char *product = Trimmed(equals + 1, end, &productLength);
            if (SameCode(upgradeCode, upgrade, upgradeLength) && found++ == index)
            {
                for (i = 0; i < productLength; i++) productBuf[i] = (unsigned char)product[i];
                productBuf[productLength] = 0;
                return ERROR_SUCCESS;
            }
        }
        entry = *end ? end + 1 : end;
    }
    return ERROR_NO_MORE_ITEMS;
}
