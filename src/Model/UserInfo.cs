namespace SVNLib.Model
{
    /// <summary>
    /// Maps an SVN author name from a commit to a person.
    /// </summary>
    public class UserInfo
    {
        public int Id { get; set; }

        /// <summary>
        /// Svn用户名
        /// </summary>
        public string SVNName { get; set; }
       
        /// <summary>
        /// 真实姓名
        /// </summary>
        public string RealName { get; set; }
    }
}
