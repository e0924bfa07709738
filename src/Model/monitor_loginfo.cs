using System;

namespace SVNLib.Model
{
    /// <summary>
    /// Log entry record; the array fields exist only as multi-select query filters and are not
    /// stored values.
    /// </summary>
    [Serializable]
    public class monitor_loginfo
    {
        /// <summary>
        /// 自增id
        /// </summary>
        public Int64 logid { get; set; }
        /// <summary>
        /// 日志类别: 0信息, 1调试, 2警告, 3错误, 4致命 多选
        /// </summary>
        public Int16 logtype { get; set; }
        /// <summary>
        /// 日志类别时用于查询条件:0信息, 1调试, 2警告, 3错误, 4致命 多选
        /// </summary>
        public Int16[] logtypearr { get; set; }
        /// <summary>
        /// 会员用户id
        /// </summary>
        public Int32 userid { get; set; }
        /// <summary>
        /// 后台管理员用户id
        /// </summary>
        public Int32 adminid { get; set; }
        /// <summary>
        /// 程序集
        /// </summary>
        public string assembly { get; set; }
        /// <summary>
        /// 类名
        /// </summary>
        public string classname { get; set; }
        /// <summary>
        /// 方法
        /// </summary>
        public string functionname { get; set; }
        /// <summary>
        /// 用时(ms)
        /// </summary>
        public Int32 usetimes { get; set; }
        /// <summary>
        /// 日志记录时间 
        /// </summary>
        public DateTime logtime { get; set; }
        /// <summary>
        /// 日志信息
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 异常信息 
        /// </summary>
        public string exception { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string remark { get; set; }
        /// <summary>
        /// 用户ip
        /// </summary>
        public string logip { get; set; }
        /// <summary>
        /// 服务器ip
        /// </summary>
        public string serverip { get; set; }
        /// <summary>
        /// 项目id
        /// </summary>
        public Int16 appid { get; set; }
        /// <summary>
        /// 被调用系统appid
        /// </summary>
        public Int16 callappid { get; set; }
        /// <summary>
        /// 相似错误次数
        /// </summary>
        public Int32 errorcount { get; set; }
        /// <summary>
        ///处理状态 0未处理，1已解决，2忽略
        /// </summary>
        public Int16 status { get; set; }
        /// <summary>
        ///处理状态 0未处理，1已解决，2忽略 多条件查询状态
        /// </summary>
        public Int16[] statusarr { get; set; }
        /// <summary>
        /// 最后修改时间,异常次数修改时间记录
        /// </summary>
        public DateTime updatetime { get; set; }
        /// <summary>
        /// 开发者
        /// </summary>
        public string developer { get; set; }
        /// <summary>
        /// 解决方案备注（备注 解决方式）
        /// </summary>
        public string solutionremark { get; set; }


    }
}
