using System;

namespace SVNLib.Model
{
    /// <summary>
    /// 增量代码记录
    /// </summary>
    public class IncreaseCode
    {
        /// <summary>
        /// Database key; 0 until stored.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// 唯一编码
        /// </summary>
        public Guid IncreaseGuid { get; set; }
        /// <summary>
        /// 时间
        /// </summary>
        public DateTime HappenDate { get; set; }

    }
}
