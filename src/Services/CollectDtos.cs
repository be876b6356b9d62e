/*
 * Data shapes for a collection-table feature's JSON: table summaries and full tables with their
 * field definitions, submitted rows, a card tied to a conversation, and the requests that create a
 * table. Property names are lowercase to match the JSON keys as written. String and list
 * properties default to "", "{}" or empty lists, so a missing member leaves a usable value instead
 * of null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TelveVo.Client.Services
{
    public class CollectTableBriefDto
    {
        public long id { get; set; }
        public int storeId { get; set; }
        public string name { get; set; } = "";
        public string description { get; set; }
        public bool isShared { get; set; }
        public bool isClosed { get; set; }
        public int rowCount { get; set; }
        /// <summary>
        /// Timestamps stay as raw strings and are not parsed here.
        /// </summary>
        public string updatedAt { get; set; } = "";
    }

    public class CollectFieldDto
    {
        public long id { get; set; }
        public string key { get; set; } = "";
        public string name { get; set; } = "";
        public string type { get; set; } = "text";
        /// <summary>
        /// An empty list by default, unlike CreateCollectFieldReq.options, which starts as null.
        /// </summary>
        public List<string> options { get; set; } = new();
        public bool required { get; set; }
        public int maxSelect { get; set; }
        public int sortOrder { get; set; }
        public int width { get; set; }
        public bool hidden { get; set; }
    }

    public class CollectTableDto
    {
        public long id { get; set; }
        public int storeId { get; set; }
        public string name { get; set; } = "";
        public string description { get; set; }
        public int ownerUserId { get; set; }
        public bool isShared { get; set; }
        public bool isClosed { get; set; }
        public string closeNote { get; set; }
        public bool allowMultiPerPerson { get; set; }
        public string createdAt { get; set; } = "";
        public string updatedAt { get; set; } = "";
        public List<CollectFieldDto> fields { get; set; } = new();
        public int rowCount { get; set; }
    }

    public class CollectRowDto
    {
        public long id { get; set; }
        public long tableId { get; set; }
        /// <summary>各字段的值，JSON 对象字符串，按 key 存。</summary>
        public string values { get; set; } = "{}";
        public int submitUserId { get; set; }
        public string submitUserName { get; set; } = "";
        public string createdAt { get; set; } = "";
        public bool duplicate { get; set; }
    }

    public class CollectCardDto
    {
        public long cardId { get; set; }
        public long conversationId { get; set; }
        /// <summary>
        /// When the payload member is absent, this holds a default JsonElement whose ValueKind is
        /// Undefined, so check ValueKind before reading from it.
        /// </summary>
        public JsonElement payload { get; set; }
    }

    public class CreateCollectTableReq
    {
        public string name { get; set; } = "";
        public string description { get; set; }
        public List<CreateCollectFieldReq> fields { get; set; } = new();
        public bool isShared { get; set; }
        /// <summary>
        /// Nullable so a caller can leave the setting unspecified instead of forcing false.
        /// </summary>
        public bool? allowMultiPerPerson { get; set; }
    }

    public class CreateCollectFieldReq
    {
        /// <summary>
        /// No default, so the key stays null unless the caller sets one.
        /// </summary>
        public string key { get; set; }
        public string name { get; set; } = "";
        public string type { get; set; } = "text";
        public List<string> options { get; set; }
        public bool required { get; set; }
        public int maxSelect { get; set; }
    }
}
