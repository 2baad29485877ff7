/*
 * Tests for SentimentModel and the console program built on it, using eight tab-separated review
 * lines that each end in a 0 or 1 label. xUnit builds TrainedModelFixture once before this class's
 * tests run, so the tests that call Predict rely on the model it saves. Each test instance gets
 * its own random temp folder for data and model files, and Dispose removes that folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.ML;
using MyMLApp;
using Xunit;

namespace MyMLApp.Tests
{
    /// <summary>
    /// Trains the model once into the working folder, where the shared prediction engine reads it.
    /// </summary>
    public class TrainedModelFixture
    {
        /// <summary>
        /// Four rows are labelled 1 and four are labelled 0, so training sees both classes equally.
        /// </summary>
        public static readonly string[] Rows =
        {
            "The food was great and fresh\t1", "Lovely friendly staff\t1", "Tasty soup and good bread\t1",
            "Great service and good coffee\t1", "The food was awful and cold\t0", "Rude staff and slow service\t0",
            "Bland soup and stale bread\t0", "Bad coffee and dirty tables\t0",
        };

        /// <summary>
        /// Writes any header lines first, then Rows, to yelp_labelled.txt, creating the folder if
        /// needed. With no header lines the file holds only the eight data rows. The program test
        /// relies on this file name being found in its working folder.
        /// </summary>
        public static string WriteData(string folder, params string[] headerLines)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "yelp_labelled.txt");
            File.WriteAllLines(path, headerLines.Concat(Rows));
            return path;
        }

        public TrainedModelFixture()
        {
            string data = WriteData(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // The output path is relative, so the model lands in the test process's current folder
            // rather than the temp folder, and it survives the delete below.
            SentimentModel.Train(outputModelPath: "MyModelBeldaren.mbconfig", inputDataFilePath: data);
            Directory.Delete(Path.GetDirectoryName(data), true);
        }
    }

    public class SentimentModelTests : IClassFixture<TrainedModelFixture>, IDisposable
    {
        /// <summary>
        /// Each test gets its own instance, so each test gets a distinct folder. The folder is only
        /// created when WriteData runs, hence the Exists check in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Col1 is the label column; 3 is not a trained label, and the Predict test compares it
        /// against label 0.
        /// </summary>
        private readonly SentimentModel.ModelInput input = new SentimentModel.ModelInput { Col0 = "The food was not good.", Col1 = 3 };

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void Program_TrainsSavesModelAndPrintsBothLabelsHighestFirst()
        {
            TrainedModelFixture.WriteData(folder);
            // Runs the built program as a separate process in the temp folder, so it reads the
            // data written there and saves the model beside it.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MyMLApp.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            using var program = Process.Start(start);
            // Stdout is read to the end before waiting, so a full output pipe cannot stall the
            // child process.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            Assert.Equal(0, program.ExitCode);
            Assert.True(File.Exists(Path.Combine(folder, "MyModelBeldaren.mbconfig")));
            // A line such as "Label: 1, Score: 0.93" becomes ["1", "0.93"]; Substring(7) drops the
            // "Label: " prefix.
            var labels = output.Split('\n').Where(l => l.StartsWith("Label: "))
                .Select(l => l.Trim().Substring(7).Split(", Score: ")).ToList();
            Assert.Equal(new[] { "0", "1" }, labels.Select(l => l[0]).OrderBy(l => l));
            // Printed order is kept, so the first score must be at least the second.
            Assert.True(double.Parse(labels[0][1]) >= double.Parse(labels[1][1]));
        }

        [Fact]
        public void Predict_GivesATrainedLabelAndOneScorePerLabel()
        {
            var output = SentimentModel.Predict(input);

            Assert.Contains(output.PredictedLabel, new[] { 0f, 1f });
            Assert.Equal(2, output.Score.Length);
            // The label given at prediction time is not a feature, so it does not change the scores.
            var otherLabel = SentimentModel.Predict(new SentimentModel.ModelInput { Col0 = input.Col0, Col1 = 0 });
            Assert.Equal(output.Score, otherLabel.Score);
        }

        [Fact]
        public void PredictAllLabels_GivesEachLabelOnceHighestScoreFirst()
        {
            var scores = SentimentModel.PredictAllLabels(input).ToList();

            Assert.Equal(new[] { "0", "1" }, scores.Select(s => s.Key).OrderBy(k => k));
            // Comparing the sequence with its own descending sort checks the order without knowing
            // the actual scores.
            Assert.Equal(scores.Select(s => s.Value).OrderByDescending(v => v), scores.Select(s => s.Value));
        }

        [Fact]
        public void CalculatePFI_RanksFeaturesByLogLossDescending()
        {
            var mlContext = new MLContext();
            var data = SentimentModel.LoadIDataViewFromFile(mlContext, TrainedModelFixture.WriteData(folder), '\t', false, false);
            var model = SentimentModel.RetrainModel(mlContext, data);

            var features = SentimentModel.CalculatePFI(mlContext, data, model, "col1");

            Assert.NotEmpty(features);
            Assert.Equal(features.Select(f => f.Item2).OrderByDescending(l => l), features.Select(f => f.Item2));
        }

        [Fact]
        public void Train_WithMissingDataFile_FailsWithoutWritingModel()
        {
            string modelPath = Path.Combine(folder, "model.mbconfig");

            // ThrowsAny accepts any exception type, since only the failure itself matters here.
            Assert.ThrowsAny<Exception>(() => SentimentModel.Train(modelPath, Path.Combine(folder, "missing.txt")));
            Assert.False(File.Exists(modelPath));
        }

        [Fact]
        public void LoadIDataViewFromFile_WithHeader_SkipsHeaderLine()
        {
            var mlContext = new MLContext();
            // With the header the file has nine lines; with hasHeader true only the eight rows
            // should load, starting with the first data row.
            string path = TrainedModelFixture.WriteData(folder, "text\tlabel");

            var rows = mlContext.Data.CreateEnumerable<SentimentModel.ModelInput>(
                SentimentModel.LoadIDataViewFromFile(mlContext, path, '\t', true, false), reuseRowObject: false).ToList();

            Assert.Equal(TrainedModelFixture.Rows.Length, rows.Count);
            Assert.Equal("The food was great and fresh", rows[0].Col0);
        }

        [Fact]
        public void SaveModel_ReplacesExistingFile()
        {
            var mlContext = new MLContext();
            var data = SentimentModel.LoadIDataViewFromFile(mlContext, TrainedModelFixture.WriteData(folder), '\t', false, false);
            string modelPath = Path.Combine(folder, "model.mbconfig");
            // Pre-fills the path with 4 << 20 = 4,194,304 zero bytes. A smaller file afterwards
            // shows SaveModel replaced it rather than writing over its start.
            File.WriteAllBytes(modelPath, new byte[4 << 20]);

            SentimentModel.SaveModel(mlContext, SentimentModel.RetrainModel(mlContext, data), data, modelPath);

            Assert.True(new FileInfo(modelPath).Length < 4 << 20);
            // Loading the file back shows it holds a readable model.
            Assert.NotNull(mlContext.Model.Load(modelPath, out _));
        }
    }
}
