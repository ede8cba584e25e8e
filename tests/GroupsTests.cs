/*
 * Drives group management through two route prefixes, students and attendance, which accept the
 * same request shape. A helper creates a group with two members and returns its id. Each test then
 * finds the group in the list, reads it by id and by members, and deletes it before checking that
 * its database rows are gone. The attendance test also signs in as a second instructor and expects
 * an empty member list.
 */
using System.Linq;
using System.Text.Json;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class GroupsTests
    {
        /// <summary>
        /// Posts to the given prefix, so both controllers are driven by one body: each new group
        /// has instructor 1 and students 1 and 2, and its id comes from the answer's groupId.
        /// </summary>
        private static int Create(string prefix, string token, string name)
        {
            var group = Post(prefix + "/creategroup", new { GroupName = name, Description = "Evening", InstructorId = 1, StudentIds = new[] { 1, 2 } }, token).Ok();
            return group.GetProperty("groupId").GetInt32();
        }

        [Fact]
        public void StudentsGroupsAreCreatedReadUpdatedAndDeleted()
        {
            var token = Token();
            var id = Create("api/students", token, "Kids");
            Assert.Contains(Get("api/students/groups", token).Ok().EnumerateArray(), g => g.GetProperty("groupId").GetInt32() == id);
            Assert.Equal("Kids", Get($"api/students/getgroupbyid/{id}", token).Ok().GetProperty("groupName").GetString());
            // Order matters here: the two members must come back by first name in this exact
            // order.
            Assert.Equal(new[] { "Eli", "Gal" }, Get($"api/students/getstudentgroups/{id}", token).Ok().EnumerateArray().Select(s => s.GetProperty("firstName").GetString()));
            // An update replaces the member list: after sending only student 2, the group reads
            // back as [2], not [1, 2].
            Post("api/students/updategroup", new { GroupId = id, GroupName = "Teens", Description = "", InstructorId = 1, StudentIds = new[] { 2 } }, token).Ok();
            var updated = Get($"api/students/getgroupbyid/{id}", token).Ok();
            Assert.Equal("Teens", updated.GetProperty("groupName").GetString());
            Assert.Equal(new[] { 2 }, updated.GetProperty("studentIds").EnumerateArray().Select(s => s.GetInt32()));
            // Delete takes an array of group ids, so one call can remove several groups.
            Post("api/students/deletegroup", new[] { new { GroupId = id } }, token).Ok();
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM km_groups WHERE ID = {id}"));
        }

        [Fact]
        public void AttendanceGroupsAreCreatedReadAndDeleted()
        {
            var token = Token();
            var id = Create("api/attendance", token, "Adults");
            Assert.Contains(Get("api/attendance/groups", token).Ok().EnumerateArray(), g => g.GetProperty("groupId").GetInt32() == id);
            Assert.Equal("Adults", Get($"api/attendance/getgroupbyid/{id}", token).Ok().GetProperty("groupName").GetString());
            Assert.Equal(2, Get($"api/attendance/getstudentgroups/{id}", token).Ok().GetArrayLength());
            // The same group read with another instructor's token answers an empty list rather
            // than an error status.
            Assert.Equal(0, Get($"api/attendance/getstudentgroups/{id}", Token("inst2", "pass2")).Ok().GetArrayLength());
            Post("api/attendance/deletegroup", new[] { new { GroupId = id } }, token).Ok();
            // The join table is checked, so deleting a group must also remove its membership rows.
            Assert.Equal("0", Sql($"SELECT COUNT(*) FROM km_group_students WHERE GROUP_ID = {id}"));
        }
    }
}
