/*
 * Defines the row shapes and the training and prediction steps for a multiclass classifier over a
 * text column col0 and a numeric label col1. Train loads the delimited file, fits the estimator
 * from BuildPipeline and saves the fitted model with the input schema. Predictions go through one
 * lazily created engine, which is given the same model path that Train writes, so the console
 * programs train first. CalculatePFI ranks the features of an already fitted model.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Microsoft.ML.Transforms.Text;

namespace MyMLApp
{
    public partial class SentimentModel
    {
        /// <summary>
        /// model input class for SentimentModel.
        /// </summary>
        #region model input class
        public class ModelInput
        {
            /// <summary>
            /// Raw review text. The lowercase column name matches the loader and pipeline columns,
            /// which are bound by name.
            /// </summary>
            [ColumnName(@"col0")]
            [LoadColumn(0)]
            public string Col0 { get; set; }

            /// <summary>
            /// Numeric label read as a float. It is the training label and is not part of Features.
            /// </summary>
            [ColumnName("col1")]
            [LoadColumn(1)]

            public float Col1 { get; set; }


        }
        #endregion

        /// <summary>
        /// model output class for SentimentModel.
        /// </summary>
        #region model output class
        public class ModelOutput
        {
            /// <summary>
            /// After FeaturizeText, col0 holds the numeric text vector rather than the original
            /// string.
            /// </summary>
            [ColumnName(@"col0")]
            public float[] Col0 { get; set; }

            /// <summary>
            /// MapValueToKey turns col1 into a key, which ML.NET stores as uint.
            /// </summary>
            [ColumnName(@"col1")]
            public uint Col1 { get; set; }

            [ColumnName("Features")]
            public float[] Features { get; set; }

            /// <summary>
            /// MapKeyToValue maps the predicted key back to the original float label value.
            /// </summary>
            [ColumnName("PredictedLabel")]
            public float PredictedLabel { get; set; }

            /// <summary>
            /// One score per class, in the order of the Score column's TrainingLabelValues annotation.
            /// </summary>
            [ColumnName(@"Score")]
            public float[] Score { get; set; }
        }
        #endregion

        /// <summary>
        /// These constants are Train's defaults when a caller passes only the output path.
        /// </summary>
        public const string RetrainFilePath = @"C:\Users\user1\source\repos\myMLApp\myMLApp\yelp_labelled.txt";
        public const char RetrainSeparatorChar = '\t';
        public const bool RetrainHasHeader = false;
        public const bool RetrainAllowQuoting = false;

        /// <summary>
        /// Uses our MLModel to make a prediction on input str.
        /// </summary>
        public static readonly Lazy<PredictionEngine<ModelInput, ModelOutput>> PredictEngine = new Lazy<PredictionEngine<ModelInput, ModelOutput>>(
            () => CreatePredictEngine("MyModelBeldaren.mbconfig"));

        /// <summary>
        /// Loads the model file that SaveModel wrote and creates a prediction engine for it.
        /// </summary>
        private static PredictionEngine<ModelInput, ModelOutput> CreatePredictEngine(string modelPath)
        {
            var mlContext = new MLContext();
            ITransformer mlModel = mlContext.Model.Load(modelPath, out var _);
            return mlContext.Model.CreatePredictionEngine<ModelInput, ModelOutput>(mlModel);
        }

        /// <summary>
        /// Runs the shared engine, then pairs each class score with its label name, highest score
        /// first.
        /// </summary>
        public static IOrderedEnumerable<KeyValuePair<string, float>> PredictAllLabels(ModelInput input)
        {
            return GetSortedScoresWithLabels(PredictEngine.Value.Predict(input));
        }
        public static IOrderedEnumerable<KeyValuePair<string, float>> GetSortedScoresWithLabels(ModelOutput result)
        {
            var unsortedScoresWithCorrespondingLabel = new Dictionary<string, float>();
            var labelValues = new VBuffer<float>();
            // The Score column's TrainingLabelValues annotation holds the class label values, in
            // the same order as result.Score.
            PredictEngine.Value.OutputSchema[@"Score"].Annotations.GetValue("TrainingLabelValues", ref labelValues);

            for (int slotIndex = 0; slotIndex < labelValues.Length; ++slotIndex)
            {
                var labelValue = labelValues.GetItemOrDefault(slotIndex);
                // Example: labels 0 and 1 with scores 0.2 and 0.8 give ("0",0.2) and ("1",0.8).
                // A repeated label would make Add throw.
                unsortedScoresWithCorrespondingLabel.Add(labelValue.ToString(), result.Score[slotIndex]);
            }

            // The query is deferred, so sorting happens when the caller enumerates it, giving
            // ("1",0.8) then ("0",0.2).
            return from score in unsortedScoresWithCorrespondingLabel orderby score.Value descending select score;
        }

        /// <summary>
        /// Use this method to predit on <see cref="ModelInput"/>.
        /// </summary>
        /// <param name="input">model input.</param>
        /// <returns><seealso cref=" ModelOutput"/></returns>
        public static ModelOutput Predict(ModelInput input)
        {
            // Reading PredictEngine.Value creates the engine on the first call, and later calls
            // reuse it.
            return PredictEngine.Value.Predict(input);
        }

        public static List<System.Tuple<string, double>> CalculatePFI(MLContext mlContext, IDataView trainData, ITransformer model, string labelColumnName)
        {
            // Calculate permutation feature contribution.
            Debug.WriteLine("Calculating permutation feature contribution...");

            // Shuffles the data, then permutes each feature column in turn and measures the change
            // in multiclass metrics, using one example. The result's keys are feature names.
            var permutationMetrics = mlContext.MulticlassClassification.PermutationFeatureImportance(model, mlContext.Data.ShuffleRows(model.Transform(trainData)), labelColumnName: labelColumnName, numberOfExamplesToUse: 1);

            // Order features by their importance (descending).
            // Greater LogLoss means bigger contribution for the feature.
            var sortedLogLossVec = permutationMetrics
                .Select(m => new { Name = m.Key, LogLoss = m.Value.LogLoss.Mean })
                .OrderByDescending(x => x.LogLoss).ToList();
                

            // Each tuple pairs a feature name with its mean LogLoss, largest first.
            return sortedLogLossVec.Select(x => System.Tuple.Create(x.Name, x.LogLoss)).ToList();
        }

        public static void Train(string outputModelPath, string inputDataFilePath = RetrainFilePath,
                                char separatorChar = RetrainSeparatorChar, bool hasHeader = RetrainHasHeader,
                                bool allowQuoting = RetrainAllowQuoting)
        {
            // A new context for each training run, passed to every loading, fitting and saving
            // step.
            MLContext mlContext = new MLContext();
            IDataView trainData = LoadIDataViewFromFile(mlContext, inputDataFilePath, separatorChar, hasHeader, allowQuoting);
            ITransformer model = RetrainModel(mlContext, trainData);
            // trainData's schema is saved with the model so that it can later be applied to raw
            // col0/col1 rows.
            SaveModel(mlContext, model, trainData, outputModelPath);
        }

        /// <summary>
        /// Load Microsoft.ML.IDataView from the Microsoft ML .NET model builder-generated file
        /// </summary>
        /// <param name="mlContext">MLContext.</param>
        /// <param name="inputDataFilePath">input data file path.</param>
        /// <param name="separatorChar">separator char.</param>
        /// <param name="hasHeader">has header.</param>
        /// <param name="allowQuoting">allow quoting.</param>
        /// <returns><see cref="IDataView"/></returns>
        public static IDataView LoadIDataViewFromFile(MLContext mlContext, string inputDataFilePath,
                                    char separatorChar, bool hasHeader, bool allowQuoting)
        {
            // Column indices follow the file layout, with text in field 0 and the label in field
            // 1. Other fields are not loaded.
            TextLoader textLoader = mlContext.Data.CreateTextLoader(new TextLoader.Options
            {
                Columns = new[]{
                    new TextLoader.Column("col0", DataKind.String, 0),
                    new TextLoader.Column("col1", DataKind.Single, 1),
                },
                Separators = new[] { separatorChar },
                HasHeader = hasHeader,
                AllowQuoting = allowQuoting
            });
            // Load returns a view over the file, and its rows are read when a consumer such as Fit
            // iterates them.
            return textLoader.Load(inputDataFilePath);
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at modelSavePath.
        /// </summary>
        public static void SaveModel(MLContext mlContext, ITransformer model, IDataView data, string modelSavePath)
        {
            // Save the model to the generated file.
            using (var fs = new FileStream(modelSavePath, FileMode.Create, FileAccess.Write, FileShare.Write))
                mlContext.Model.Save(model, data.Schema, fs);
        }

        /// <summary>
        /// Method for (re)building the model.
        /// </summary>
        /// <param name="mlContext">mlcontext.</param>
        /// <param name="trainData">train data.</param>
        /// <returns><see cref="ITransformer"/></returns>
        public static ITransformer RetrainModel(MLContext mlContext, IDataView trainData)
        {
            // The pipeline turns the col0 text into a vector in place, puts only that
            // vector into Features, min-max scales Features, then maps col1 to a key label for
            // SDCA maximum entropy.
            var pipeline = BuildPipeline(mlContext);
            // Fit runs each step in order, learning the text vocabulary, the min-max ranges, the
            // label keys and the classifier weights.
            return pipeline.Fit(trainData);
        }

        /// <summary>
        /// Retrain model using the pipeline generated as part of the training process. For more information on how to load data, see aka.ms/loaddata.
        /// </summary>
        /// <param name="mlContext">Microsoft.ML.MLContext.</param>
        /// <returns><seealso cref="IEstimator<ITransformer>"/></returns>
        public static IEstimator<ITransformer> BuildPipeline(MLContext mlContext)
        {
            // Data process configuration with pipeline data transformations
            var dataProcessPipeline = mlContext.Transforms.Text.FeaturizeText(outputColumnName: @"col0", inputColumnName: @"col0")
                                      .Append(mlContext.Transforms.Concatenate(@"Features", new[] { @"col0" }))
                                      .Append(mlContext.Transforms.NormalizeMinMax(@"Features", @"Features"))
                                      .Append(mlContext.Transforms.Conversion.MapValueToKey(@"col1", @"col1"));

            // Set the training algorithm
            var trainer = mlContext.MulticlassClassification.Trainers.SdcaMaximumEntropy(new Microsoft.ML.Trainers.SdcaMaximumEntropyMulticlassTrainer.Options() { LabelColumnName = @"col1", FeatureColumnName = @"Features" });
            // Both branches append the same trainer and key-to-value mapping. The single-processor
            // branch only wraps the trainer with an empty WithOnFitDelegate callback.
            IEstimator<ITransformer> trainingPipeline = null;
            if(Environment.ProcessorCount>1)
                trainingPipeline = dataProcessPipeline.Append(trainer).Append(mlContext.Transforms.Conversion.MapKeyToValue(@"PredictedLabel", @"PredictedLabel"));
            else
                trainingPipeline = dataProcessPipeline.Append(trainer.WithOnFitDelegate((m) => { })).Append(mlContext.Transforms.Conversion.MapKeyToValue(@"PredictedLabel", @"PredictedLabel"));
            

            // The returned estimator is unfitted, and RetrainModel fits it.
            return trainingPipeline;
        }
    }
}
