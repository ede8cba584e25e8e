// Students, their groups and the attendance records of a group.
using System;
using System.Collections.Generic;
using System.Linq;
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.DAL;

namespace KravMagaMobile.BLL.Services
{
    public class StudentsService : IStudents
    {
        /// <summary>
        /// Each service instance owns its own context, created together with the service. Entities
        /// loaded through it stay tracked until SaveChanges writes the changes.
        /// </summary>
        private readonly KravMagaEntities db = new KravMagaEntities();

        public List<Leveln> GetLevels()
        {
            // LVLORDER is nullable, so levels without an order value sort wherever the database
            // places nulls.
            return db.km_levels.OrderBy(l => l.LVLORDER).Select(l => new Leveln { Id = l.ID, Code = l.CODE, Name = l.NAME }).ToList();
        }

        public int AddStudent(StudentDTO student)
        {
            // An INSTRUCTORID of 0 or below is stored as null. LAST_UPD is stamped with the
            // server's local time.
            var row = new km_students
            {
                F_NAME = student.FirstName, L_NAME = student.LastName, EMAIL = student.Email, COUNTRY = student.CountryId, LEVEL = student.LevelId,
                DEFAULT_EMAIL = student.DefautEmail, INSTRUCTOR_ID = student.INSTRUCTORID > 0 ? student.INSTRUCTORID : (int?)null, LAST_UPD = DateTime.Now
            };
            db.km_students.Add(row);
            db.SaveChanges();
            // The id is read after SaveChanges, because the database assigns it when the row is
            // inserted.
            return row.ID;
        }

        public List<StudentDTO> GetStudentByInstructorId(int instructorId)
        {
            // The filter and sort run in the database, and the DTO mapping runs in memory after
            // ToList. Rows with a null INSTRUCTOR_ID never match, not even for instructorId 0.
            return db.km_students.Where(s => s.INSTRUCTOR_ID == instructorId).OrderBy(s => s.F_NAME).ToList().Select(StudentDTO.From).ToList();
        }
    }

    public class GroupsService : IGroups
    {
        private readonly KravMagaEntities db = new KravMagaEntities();

        public List<Groups> GetGroups()
        {
            // Loads all groups and all membership rows in two queries, then ToGroups pairs them in
            // memory.
            return ToGroups(db.km_groups.OrderBy(g => g.GROUP_NAME).ToList(), db.km_group_students.ToList());
        }

        public List<Groups> GetGroups(int userId)
        {
            // The join limits membership rows to groups of this instructor, so ToGroups never
            // scans other instructors' members.
            var members = (from m in db.km_group_students
                           join g in db.km_groups on m.GROUP_ID equals g.ID
                           where g.INSTRUCTOR_ID == userId
                           select m).ToList();
            return ToGroups(db.km_groups.Where(g => g.INSTRUCTOR_ID == userId).OrderBy(g => g.GROUP_NAME).ToList(), members);
        }

        public Groups GetGroupdByID(int groupId)
        {
            var group = db.km_groups.FirstOrDefault(g => g.ID == groupId);
            if (group == null)
                return null;
            // The list holds exactly one group, so index 0 is that group. An unknown id has
            // already returned null.
            return ToGroups(new List<km_groups> { group }, db.km_group_students.Where(m => m.GROUP_ID == groupId).ToList())[0];
        }

        public List<StudentDTO> GetStudentsByGroupId(int groupId, int userId)
        {
            // Returns an empty list when the group is unknown or belongs to another instructor,
            // because the join requires both conditions. Students are sorted by first name.
            return (from m in db.km_group_students
                    join g in db.km_groups on m.GROUP_ID equals g.ID
                    join s in db.km_students on m.STUDENT_ID equals s.ID
                    where m.GROUP_ID == groupId && g.INSTRUCTOR_ID == userId
                    orderby s.F_NAME
                    select s).ToList().Select(StudentDTO.From).ToList();
        }

        /// <summary>
        /// Saves twice. The group row is saved first so the database assigns the ID that the
        /// membership rows need, and SetMembers then saves the members. If the second save fails,
        /// the group row stays without members.
        /// </summary>
        public Groups CreateGroup(Groups group)
        {
            var row = new km_groups { GROUP_NAME = group.GroupName, DESCRIPTION = group.Description, INSTRUCTOR_ID = group.InstructorId };
            db.km_groups.Add(row);
            db.SaveChanges();
            group.GroupId = row.ID;
            SetMembers(group);
            return group;
        }

        public bool UpdateGroup(Groups group)
        {
            var row = db.km_groups.FirstOrDefault(g => g.ID == group.GroupId);
            if (row == null)
                return false;
            row.GROUP_NAME = group.GroupName;
            row.DESCRIPTION = group.Description;
            // An InstructorId of 0 or below keeps the current instructor.
            if (group.InstructorId > 0)
                row.INSTRUCTOR_ID = group.InstructorId;
            // Replaces the whole membership: the old rows are marked for removal here. The field
            // changes above, this removal and the new rows are all written by the single
            // SaveChanges inside SetMembers.
            db.km_group_students.RemoveRange(db.km_group_students.Where(m => m.GROUP_ID == group.GroupId).ToList());
            SetMembers(group);
            return true;
        }

        public bool DeleteGroupdByID(List<int> groupIds)
        {
            // With an empty list nothing is removed, SaveChanges still runs, and the method
            // returns true.
            foreach (var id in groupIds)
            {
                db.km_group_students.RemoveRange(db.km_group_students.Where(m => m.GROUP_ID == id).ToList());
                db.km_groups.RemoveRange(db.km_groups.Where(g => g.ID == id).ToList());
            }
            db.SaveChanges();
            return true;
        }

        /// <summary>
        /// Shared by create and update. For example, StudentIds [4, 4, 7] adds two rows, for
        /// students 4 and 7. The ids are not checked against the students table.
        /// </summary>
        private void SetMembers(Groups group)
        {
            foreach (var studentId in (group.StudentIds ?? new List<int>()).Distinct())
                db.km_group_students.Add(new km_group_students { GROUP_ID = group.GroupId, STUDENT_ID = studentId });
            db.SaveChanges();
        }

        /// <summary>
        /// Works in memory: each group scans the whole member list, so the cost grows with groups
        /// times membership rows. A group with no members gets an empty StudentIds list.
        /// </summary>
        private static List<Groups> ToGroups(List<km_groups> groups, List<km_group_students> members)
        {
            return groups.Select(g => new Groups
            {
                GroupId = g.ID, GroupName = g.GROUP_NAME, Description = g.DESCRIPTION, InstructorId = g.INSTRUCTOR_ID,
                StudentIds = members.Where(m => m.GROUP_ID == g.ID).Select(m => m.STUDENT_ID).ToList()
            }).ToList();
        }
    }

    public class AttendanceService : IAttendance
    {
        private readonly KravMagaEntities db = new KravMagaEntities();

        public bool CreateAttendance(Attendance attendance)
        {
            // A null attendance, a null student list or an empty student list returns false and
            // writes nothing.
            if (attendance == null || attendance.Students == null || attendance.Students.Count == 0)
                return false;
            var date = attendance.Date ?? DateTime.Now;
            foreach (var student in attendance.Students)
            {
                // Adds one row per listed student, so a student listed twice gets two rows.
                // Membership in the group is not checked.
                db.km_attendance.Add(new km_attendance
                {
                    GROUP_ID = attendance.GroupId, INSTRUCTOR_ID = attendance.InstructorId, STUDENT_ID = student.StudentId,
                    IS_PRESENT = student.present, ATTENDANCE_DATE = date
                });
            }
            // All attendance rows of the call are written by one SaveChanges.
            db.SaveChanges();
            return true;
        }
    }
}
