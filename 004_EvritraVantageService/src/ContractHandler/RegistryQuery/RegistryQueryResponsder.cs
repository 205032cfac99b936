/*
 * Answers the registry children query under impersonation. For each requested location, it walks
 * the key and all its subkeys depth-first and returns one flat list of KeyList entries. Each entry
 * holds a key's values as children whose type is left Unknown.
 */
using System.Collections.Generic;
using System.Linq;
using Evritra.ImController.Contracts.Contracts.Registry;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.Impersonate;

namespace Evritra.VantageService.ContractHandler.RegistryQuery
{
    internal static class RegistryQueryResponsder
    {
        public const string NewContract = "SystemUtilities.Registry-Get-KeyChildren";

        public static Response RequestKeyChildren(string payload)
        {
            using (new ImpersonateHelper())
            {
                var request = KeyChildrenRequest.FromJson(payload);
                var keyLists = new List<KeyList>();
                // The results for all requested keys are concatenated, in request order, into one
                // array.
                foreach (var key in request.KeyList)
                {
                    keyLists.AddRange(GetChildrenKeys(key.Location));
                }

                var response = new KeyChildrenResponse
                {
                    KeyList = keyLists.ToArray()
                };

                return new Response
                {
                    ErrorCode = 0,
                    Type = ResponseType.Unspecified,
                    Payload = response.ToJson()
                };
            }
        }

        private static IEnumerable<KeyList> GetChildrenKeys(string location)
        {
            var keyLists = new List<KeyList>();
            // A blank location yields nothing: no entry and no recursion.
            if (string.IsNullOrWhiteSpace(location))
            {
                return keyLists;
            }

            var keyContent = Device.Registry.QueryAll(location, true);
            // A key whose values come back null gets no entry, but its subkeys are still walked.
            if (keyContent != null)
            {
                keyLists.Add(new KeyList()
                {
                    Location = location,
                    KeyChildren = keyContent.Select(keyValue => new KeyChild
                    {
                        Name = keyValue.Key,
                        Type = RegistryKind.Unknown,
                        Value = keyValue.Value
                    })
                    .ToArray()
                });
            }

            var subKeys = Device.Registry.QuerySubKeys(location, true);
            if (subKeys == null)
            {
                return keyLists;
            }

            foreach (var subKeyName in subKeys)
            {
                // Each key comes before its subkeys. For example, a request for A with subkeys B
                // (holding C) and D gives A, A\B, A\B\C, A\D.
                keyLists.AddRange(GetChildrenKeys(location + "\\" + subKeyName));
            }

            return keyLists;
        }
    }
}
