/*
 * Runs TemplateMerge against prepared folders under D:\HMI and checks the result. It checks which
 * numbered template folders are replaced or kept, that NEWTEMPL is emptied and removed, and how
 * Tmplstruct.dat is rebuilt.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class TemplateMergeTests
    {
        [Fact]
        public void MergesNewTemplatesAndRewritesTmplstruct()
        {
            using (var dir = new WorkFolder())
            {
                Directory.CreateDirectory(@"D:\HMI\Templates/-3/sub");
                Directory.CreateDirectory(@"D:\HMI\Templates/7");
                Directory.CreateDirectory(@"D:\HMI\NEWTEMPL/-5/sub");
                File.WriteAllText(@"D:\HMI\NEWTEMPL/-5/sub/t.tpl", "new");
                File.WriteAllLines(@"D:\HMI\GenericTemplates.txt", new[] { "Generic Templates\\A", "Generic Templates\\B" });
                // The first line starts with "generic templates" in lower case, so the replacement
                // is expected to ignore case.
                string[] old = { "generic templates\\Old", "My Templates\\X", "Other" };
                File.WriteAllLines(@"D:\HMI\Tmplstruct.dat", old);

                Programs.Run("TemplateMerge");

                // The existing folder -3 is removed, 7 is kept, and the new -5 tree is moved
                // across intact.
                Assert.False(Directory.Exists(@"D:\HMI\Templates/-3"));
                Assert.True(Directory.Exists(@"D:\HMI\Templates/7"));
                Assert.Equal("new", File.ReadAllText(@"D:\HMI\Templates/-5/sub/t.tpl"));
                Assert.False(Directory.Exists(@"D:\HMI\NEWTEMPL"));
                // The previous Tmplstruct.dat is kept unchanged as Tmplstruct.prev.
                Assert.Equal(old, File.ReadAllLines(@"D:\HMI\Tmplstruct.prev"));
                // The generic lines are replaced by the contents of GenericTemplates.txt, and all
                // other lines keep their order after them.
                Assert.Equal(new[] { "Generic Templates\\A", "Generic Templates\\B", "My Templates\\X", "Other" },
                    File.ReadAllLines(@"D:\HMI\Tmplstruct.dat"));
            }
        }

        [Fact]
        public void KeepsANewTemplateThatFailsToMove()
        {
            using (new WorkFolder())
            {
                // A folder 12 already in Templates blocks the move. The new template must stay in
                // NEWTEMPL, while Tmplstruct.dat is still written.
                Directory.CreateDirectory(@"D:\HMI\Templates/12");
                Directory.CreateDirectory(@"D:\HMI\NEWTEMPL/12");
                File.WriteAllText(@"D:\HMI\NEWTEMPL/12/t.tpl", "new");
                File.WriteAllLines(@"D:\HMI\GenericTemplates.txt", new[] { "Generic Templates\\A" });

                Programs.Run("TemplateMerge");

                Assert.Equal("new", File.ReadAllText(@"D:\HMI\NEWTEMPL/12/t.tpl"));
                Assert.Equal(new[] { "Generic Templates\\A" }, File.ReadAllLines(@"D:\HMI\Tmplstruct.dat"));
            }
        }
    }
}
