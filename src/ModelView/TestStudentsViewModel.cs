/*
 * Pairs a student's ids and name with a Present flag for one test.
 */
namespace KravMagaMobile.ModelView
{
    public class TestStudentsViewModel
    {
        public int ID { get; set; }
        public int StudentId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Present { get; set; }
    }
}
