/*
 * Immutable vault entry: every value comes from the constructor and has only a getter, so any
 * change means building a new Record. Its CategoryId is text while Category ids are ints. The
 * tests expect, for example, "3" after moving a record to category 3, and DeletedID as text after
 * a move to the bin.
 */
using System;

namespace Alvolia.Manager {
    public class Record {
        public Record(int id, string categoryId, string title, string login, string email, string password, string url, DateTime createTime, DateTime modifiedTime, int deletedCategoryId, string userElement, string passElement) {
            Id = id;
            CategoryId = categoryId;
            Title = title;
            Login = login;
            Email = email;
            Password = password;
            Url = url;
            CreateTime = createTime;
            ModifiedTime = modifiedTime;
            DeletedCategoryId = deletedCategoryId;
            UserElement = userElement;
            PassElement = passElement;
        }

        public int Id { get; }
        public string CategoryId { get; }
        public string Title { get; }
        public string Login { get; }
        public string Email { get; }
        public string Password { get; }
        public string Url { get; }
        public DateTime CreateTime { get; }
        public DateTime ModifiedTime { get; }
        public int DeletedCategoryId { get; }
        public string UserElement { get; }
        public string PassElement { get; }
    }
}
