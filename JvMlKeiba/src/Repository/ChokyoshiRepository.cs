/*
 * Trainer master data is served from CH records in the store, parsed through SeisekiMasterParser,
 * with a single-code lookup and a full listing.
 */
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository
{
    /// <summary>
    /// CH レコード（調教師）のリポジトリ。
    /// </summary>
    public sealed class ChokyoshiRepository
    {
        private readonly JvDataStore _store;
        public ChokyoshiRepository(JvDataStore store) { _store = store; }

        /// <summary>
        /// A blank code returns null without reading the store; a code that is present goes
        /// straight to ParseCH.
        /// </summary>
        public Domain.Entities.ChokyoshiMaster? FindByChokyoshiCode(string chokyoshiCode)
            => string.IsNullOrWhiteSpace(chokyoshiCode)
                ? null
                : SeisekiMasterParser.ParseCH(_store.Get(RecordKinds.CH, chokyoshiCode));

        /// <summary>
        /// CH records whose parse returns null are left out of the list.
        /// </summary>
        public List<Domain.Entities.ChokyoshiMaster> FindAll()
            => _store.Scan(RecordKinds.CH, "").Select(SeisekiMasterParser.ParseCH).Where(e => e != null).ToList()!;
    }
}
