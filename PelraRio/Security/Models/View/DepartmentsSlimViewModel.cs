/*
 * Minimal department shape: its id, owning company id and name.
 */
namespace PelraRio.Security.Models.View
{
    public class DepartmentsSlimViewModel
    {
        public int Id { get; set; }
        public int W8CopmanyID { get; set; }
        public string Name { get; set; }
    }
}
